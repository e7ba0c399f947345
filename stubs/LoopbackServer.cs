// Shared by the stand-in servers under stubs/ (LicenseServer, DraftBridge), which stand in for
// programs that are not in this repository: a JSON-over-HTTP listener on 127.0.0.1 only that hands
// each request to the server's Reply, and the wait of their Main until Enter, Ctrl+C or SIGTERM.
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace Garnevia.Stubs;

public abstract class LoopbackServer : IDisposable
{
    readonly HttpListener listener = new();

    protected LoopbackServer(int port)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    protected abstract (int Status, string Body) Reply(HttpListenerRequest request);

    /// <summary>Called after each answer; a server that logs its traffic writes it here.</summary>
    protected virtual void Answered(HttpListenerRequest request, int status, string body) { }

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
        Answered(context.Request, status, body);
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        try { context.Response.OutputStream.Write(bytes); context.Response.Close(); }
        catch (HttpListenerException) { }
    }

    public virtual void Dispose() => listener.Close();

    /// <summary>Prints the banner and waits for Enter, Ctrl+C or SIGTERM.</summary>
    public static void RunUntilStopped(string banner)
    {
        using var stop = new ManualResetEventSlim();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stop.Set(); });
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.Set(); });
        Console.WriteLine(banner);
        // A closed input (a background run) leaves only the signals to stop it.
        _ = Task.Run(() => { if (Console.ReadLine() is not null) stop.Set(); });
        stop.Wait();
    }
}
