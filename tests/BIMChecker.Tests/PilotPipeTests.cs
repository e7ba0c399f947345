using System.IO.Pipes;
using Garnevia.Revit.Pilot;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BIMChecker.Tests;

/// <summary>
/// 002 and 004 started once in the Revit stand-in host on a copy of pilot-model.json saved as model.rvt (and a read-only copy, readonly.rvt),
/// with its per-user data and application-data folders in a temp folder. The host starts and ticks on one thread of its own, Revit's API thread.
/// </summary>
public sealed class PilotHost : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "pilot-test-" + Guid.NewGuid().ToString("N"));
    readonly RevitHost.Host _host = new();
    readonly CancellationTokenSource _stop = new();
    readonly Thread _idle;
    readonly string _pipe;

    public PilotHost()
    {
        // On Linux the per-user data folder follows XDG_DATA_HOME and application data XDG_CONFIG_HOME; each must exist to be used.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Folder, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Folder, "config")).FullName);
        var model = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pilot-model.json")));
        File.WriteAllText(ModelPath, model.ToString());
        model["read_only"] = true;
        File.WriteAllText(ReadOnlyPath, model.ToString());
        var started = new ManualResetEventSlim();
        _idle = new Thread(() =>
        {
            _host.Start(new[] { "GarneviaRevitPilot.addin", "BIMCheckerRevit.addin" }.Select(m => Path.Combine(AppContext.BaseDirectory, m)), ModelPath);
            started.Set();
            while (!_stop.IsCancellationRequested) { _host.Tick(); Thread.Sleep(20); }
        }) { IsBackground = true };
        _idle.Start();
        started.Wait();
        _pipe = (string)JObject.Parse(File.ReadAllText(Path.Combine(PilotApplication.Root, "sessions", Environment.ProcessId + ".json")))["pipe"];
    }

    public string ModelPath => Path.Combine(Folder, "model.rvt");
    public string ReadOnlyPath => Path.Combine(Folder, "readonly.rvt");

    /// <summary>One request line on the pipe, one answer line back.</summary>
    public async Task<JObject> SendLine(string line)
    {
        using var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        using var reader = new StreamReader(pipe);
        using var writer = new StreamWriter(pipe) { AutoFlush = true };
        await writer.WriteLineAsync(line);
        return JObject.Parse(await reader.ReadLineAsync());
    }

    /// <summary>A request under a fresh id; actions past law_results get the active document's doc_id unless args name one.</summary>
    public async Task<JObject> Send(string action, object args = null)
    {
        var a = args == null ? new JObject() : JObject.FromObject(args);
        if (a["doc_id"] == null && action != "status") a["doc_id"] = (string)(await Send("status"))["data"]["active"]?["doc_id"];
        return await SendLine(new JObject { ["request_id"] = action + "-" + Guid.NewGuid().ToString("N"), ["action"] = action, ["args"] = a }.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>The data of a successful answer.</summary>
    public async Task<JToken> Data(string action, object args = null)
    {
        var reply = await Send(action, args);
        Assert.True((bool)reply["ok"], action + ": " + reply["error"]);
        return reply["data"];
    }

    /// <summary>Runs the action on the host's API thread through an external event, as an add-in's code runs in Revit.</summary>
    public T OnRevitThread<T>(Func<Autodesk.Revit.UI.UIApplication, T> action)
    {
        var handler = new Handler<T>(action);
        Assert.Equal(Autodesk.Revit.UI.ExternalEventRequest.Accepted, Autodesk.Revit.UI.ExternalEvent.Create(handler).Raise());
        Assert.True(handler.Done.Wait(30000), "the external event did not run");
        return handler.Error == null ? handler.Result : throw new InvalidOperationException("On the API thread: " + handler.Error.Message, handler.Error);
    }

    sealed class Handler<T>(Func<Autodesk.Revit.UI.UIApplication, T> action) : Autodesk.Revit.UI.IExternalEventHandler
    {
        public readonly ManualResetEventSlim Done = new();
        public T Result;
        public Exception Error;
        public void Execute(Autodesk.Revit.UI.UIApplication app) { try { Result = action(app); } catch (Exception e) { Error = e; } finally { Done.Set(); } }
        public string GetName() => "test";
    }

    public void Dispose() { _stop.Cancel(); _idle.Join(); _host.Stop(); }
}

[CollectionDefinition("Pilot host")]
public class PilotHostCollection : ICollectionFixture<PilotHost> { }

/// <summary>002 started in the Revit stand-in host answers a request sent to the pipe named in its session file.</summary>
[Collection("Pilot host")]
public class PilotPipeTests(PilotHost pilot)
{
    [Fact]
    public async Task StatusRequestThroughThePipeReturnsTheOpenModel()
    {
        var data = await pilot.Data("status");
        Assert.Equal("Pilot test", (string)data["active"]["title"]);
        Assert.Equal(pilot.ModelPath, (string)data["active"]["path"]);
    }
}
