// Stand-in of the licence server, which is not in this repository. Written from its caller, the
// core's LicenseClient: it listens on 127.0.0.1 only and answers the client's three calls, and it
// refuses every one of them, because it holds no accounts, no licences and no seats:
//   POST /login     {email, password, product, machineId} -> 403 {"error": "no_active_license"}
//                   (400 "missing_fields" when a field is empty, 404 "unknown_product" for another product)
//   POST /heartbeat {machineId} + bearer token            -> 401: the server issued no token
//   POST /release   {machineId} + bearer token            -> 401: the server issued no token
// The add-in reaches it through the "auth_server" setting, e.g. "http://127.0.0.1:47830".
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garnevia.LicenseServer;

public sealed class Server : Garnevia.Stubs.LoopbackServer
{
    /// <summary>The product code the licence client sends (LicenseClient.ProductCode).</summary>
    const string Product = "glazirexporter";

    public Server(int port) : base(port) { }

    protected override void Answered(HttpListenerRequest request, int status, string body)
        => Console.WriteLine($"{request.HttpMethod} {request.Url!.AbsolutePath} -> {status} {body}");

    protected override (int Status, string Body) Reply(HttpListenerRequest request)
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

    /// Usage: LicenseServer [port, default 47830]. Runs until Enter, Ctrl+C or SIGTERM.
    public static void Main(string[] args)
    {
        if (args.Length > 1) { Console.Error.WriteLine("usage: LicenseServer [port]"); Environment.Exit(2); }
        int port = args.Length == 1 ? int.Parse(args[0]) : 47830;
        using var server = new Server(port);
        RunUntilStopped($"Licence server stand-in on http://127.0.0.1:{port}/ (refuses every login, heartbeat and release)");
    }
}
