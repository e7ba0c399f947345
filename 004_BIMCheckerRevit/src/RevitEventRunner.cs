using System.Collections.Concurrent;
using Autodesk.Revit.UI;

namespace BIMChecker.Revit;

/// <summary>
/// Hands work from the results pane (a modeless WPF control) to Revit's API thread. The work is
/// queued and an ExternalEvent is raised; Revit then calls Execute on its own thread, where each
/// queued action runs in order. The event must be created in an API context, so Initialize is
/// called from OnStartup.
/// </summary>
internal sealed class RevitEventRunner : IExternalEventHandler
{
    public static RevitEventRunner Instance { get; } = new();

    private readonly ConcurrentQueue<Action<UIApplication>> _queue = new();
    private ExternalEvent? _event;

    private RevitEventRunner() { }

    public void Initialize() => _event ??= ExternalEvent.Create(this);

    /// <summary>Queues the work; it runs the next time Revit handles the raised event.</summary>
    public void Run(Action<UIApplication> work)
    {
        if (_event is null) throw new InvalidOperationException("RevitEventRunner.Initialize 가 호출되지 않았습니다.");
        _queue.Enqueue(work);
        // A raise that Revit refuses while busy leaves the work queued; the next raise runs it.
        var request = _event.Raise();
        if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
            Log.Warn("외부 이벤트 요청 거부: " + request);
    }

    public void Execute(UIApplication app)
    {
        while (_queue.TryDequeue(out var work))
        {
            // One failing action is logged and the rest of the queue still runs.
            try { work(app); }
            catch (Exception ex) { Log.Error("RevitEventRunner", ex); }
        }
    }

    public string GetName() => "Garnevia 법규 검토 작업";
}
