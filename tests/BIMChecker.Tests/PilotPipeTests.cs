using System.IO.Pipes;
using Garnevia.Revit.Pilot;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BIMChecker.Tests;

/// <summary>002 started in the Revit stand-in host answers a request sent to the pipe named in its session file.</summary>
public class PilotPipeTests
{
    [Fact]
    public async Task StatusRequestThroughThePipeReturnsTheOpenModel()
    {
        // On Linux the per-user data folder follows XDG_DATA_HOME, so the session file and audit log land in a temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "pilot-test-" + Guid.NewGuid().ToString("N")));
        var host = new RevitHost.Host();
        host.Start(new[] { Path.Combine(AppContext.BaseDirectory, "GarneviaRevitPilot.addin") }, Path.Combine(AppContext.BaseDirectory, "sample-model.json"));
        using var stop = new CancellationTokenSource();
        var idle = Task.Run(async () => { while (!stop.IsCancellationRequested) { host.Tick(); await Task.Delay(50); } });
        try
        {
            var session = JObject.Parse(File.ReadAllText(Path.Combine(PilotApplication.Root, "sessions", Environment.ProcessId + ".json")));
            using var pipe = new NamedPipeClientStream(".", (string)session["pipe"], PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(5000);
            using var reader = new StreamReader(pipe);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            await writer.WriteLineAsync("{\"request_id\":\"test-status-1\",\"action\":\"status\",\"args\":{}}");
            var reply = JObject.Parse(await reader.ReadLineAsync());
            Assert.True((bool)reply["ok"], (string)reply["error"]);
            Assert.Equal("Sample", (string)reply["data"]["active"]["title"]);
            Assert.False((bool)reply["data"]["active"]["modified"]);
        }
        finally { stop.Cancel(); await idle; host.Stop(); }
    }
}
