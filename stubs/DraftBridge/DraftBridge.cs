// Stand-in of the Draft program's local bridge, which is not in this repository. Written from
// its caller, 003's DraftPaste: it listens on 127.0.0.1 only, writes a fresh bearer key to
// %LOCALAPPDATA%\GarneviaPilot\connections\{port}.key, and answers
//   POST /v1/native/ready     -> {"ready": true}
//   POST /v1/native/selection -> the selection file as it stands, {"items": [...]}, or {"error": "..."}
// The selection file holds what DraftPaste reads: items with "vertices" (Y-up metres) and either
// "triangles" (a mesh), "lines" (index pairs), "wall" (with "key"), or an "insert" naming its host.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garnevia.DraftBridge;

public sealed class Bridge : Garnevia.Stubs.LoopbackServer
{
    readonly string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    readonly string selection, keyPath;

    public static string KeyPath(int port) => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "GarneviaPilot", "connections", $"{port}.key");

    public Bridge(int port, string selectionFile) : base(port)
    {
        selection = Path.GetFullPath(selectionFile);
        keyPath = KeyPath(port);
        Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
        File.WriteAllText(keyPath, key);
    }

    protected override (int Status, string Body) Reply(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST") return (405, Error("Use POST."));
        if (request.Headers["Authorization"] != "Bearer " + key) return (401, Error("Wrong or missing bearer key."));
        switch (request.Url!.AbsolutePath)
        {
            case "/v1/native/ready":
                return (200, JsonSerializer.Serialize(new { ready = true }));
            case "/v1/native/selection":
                if (!File.Exists(selection)) return (200, Error("Nothing is selected in Draft."));
                try
                {
                    using var document = JsonDocument.Parse(File.ReadAllBytes(selection));
                    return (200, document.RootElement.GetRawText());
                }
                catch (JsonException e) { return (200, Error("The selection file is not JSON: " + e.Message)); }
            default:
                return (404, Error("Unknown route."));
        }
    }

    static string Error(string message) => JsonSerializer.Serialize(new { error = message });

    public override void Dispose()
    {
        base.Dispose();
        File.Delete(keyPath);
    }

    /// Usage: DraftBridge selection.json [port 47820|47821|47822]. Runs until Enter, Ctrl+C or SIGTERM.
    public static void Main(string[] args)
    {
        if (args.Length is < 1 or > 2) { Console.Error.WriteLine("usage: DraftBridge <selection.json> [port]"); Environment.Exit(2); }
        int port = args.Length == 2 ? int.Parse(args[1]) : 47820;
        using var bridge = new Bridge(port, args[0]);
        RunUntilStopped($"Draft bridge on http://127.0.0.1:{port}/ serving {Path.GetFullPath(args[0])}; key in {KeyPath(port)}");
    }
}
