// Stand-in of the licence server, which is not in this repository. Written from its caller, the
// core's LicenseClient: it listens on 127.0.0.1 only and answers the client's three calls, and it
// refuses every one of them, because it holds no accounts, no licences and no seats:
//   POST /login     {email, password, product, machineId} -> 403 {"error": "no_active_license"}
//                   (400 "missing_fields" when a field is empty, 404 "unknown_product" for another product)
//   POST /heartbeat {machineId} + bearer token            -> 401: the server issued no token
//   POST /release   {machineId} + bearer token            -> 401: the server issued no token
// The add-in reaches it through the "auth_server" setting, e.g. "http://127.0.0.1:47830".
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garnevia.LicenseServer;

public sealed class Server : IDisposable
{
    /// <summary>The product code the licence client sends (LicenseClient.ProductCode).</summary>
    const string Product = "glazirexporter";
    readonly HttpListener listener = new();

    public Server(int port)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        var (status, body) = Reply(context.Request);
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} -> {status} {body}");
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        try { context.Response.OutputStream.Write(bytes); context.Response.Close(); }
        catch (HttpListenerException) { }
    }

    static (int Status, string Body) Reply(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST") return (405, Error("method_not_allowed"));
        JsonObject? body;
        try { body = JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()) as JsonObject; }
        catch (JsonException) { body = null; }
        string Field(string name) => body?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
        switch (request.Url!.AbsolutePath)
        {
            case "/login":
                if (Field("email").Trim().Length == 0 || Field("password").Length == 0 || Field("machineId").Length == 0)
                    return (400, Error("missing_fields"));
                if (Field("product") != Product) return (404, Error("unknown_product"));
                // No account here holds a licence for the product.
                return (403, Error("no_active_license"));
            case "/heartbeat":
            case "/release":
                // No token was ever issued, so whatever bearer token comes is unknown.
                return (401, "{}");
            default:
                return (404, Error("not_found"));
        }
    }

    static string Error(string code) => JsonSerializer.Serialize(new { error = code });

    public void Dispose() => listener.Close();

    /// Usage: LicenseServer [port, default 47830]. Runs until Enter, Ctrl+C or SIGTERM.
    public static void Main(string[] args)
    {
        if (args.Length > 1) { Console.Error.WriteLine("usage: LicenseServer [port]"); Environment.Exit(2); }
        int port = args.Length == 1 ? int.Parse(args[0]) : 47830;
        using var server = new Server(port);
        using var stop = new ManualResetEventSlim();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stop.Set(); });
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.Set(); });
        Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port}/ (refuses every login, heartbeat and release)");
        // A closed input (a background run) leaves only the signals to stop it.
        _ = Task.Run(() => { if (Console.ReadLine() is not null) stop.Set(); });
        stop.Wait();
    }
}
