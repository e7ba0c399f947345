/*
 * Runs a Revit add-in that takes JSON requests over a per-process named pipe and executes them on
 * Revit's API thread through an external event. Pipe handlers read one newline-terminated request,
 * register it by request_id in an accepted map and a queue, and raise the event. They then wait up
 * to a second before answering with a queued or running status, which the client can poll by
 * resending the same payload. Execute drains the queue, sets up a warning policy for each request,
 * calls PilotCommands.Execute and stores the response for replays. Dialog, failure and idle events
 * update shared observation state under _stateLock, and Heartbeat publishes that state to a
 * per-process session file.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace Garnevia.Revit.Pilot;

/// <summary>
/// The same instance is passed to ExternalEvent.Create, so Execute runs on Revit's thread while the
/// pipe code runs on thread-pool tasks.
/// </summary>
public sealed class PilotApplication : IExternalApplication, IExternalEventHandler {
    public const string Version = "0.1.10";
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarneviaRevitPilot");
    /// <summary>
    /// One accepted request, shared by the pipe handler that waits on it and by Execute, which sets
    /// Started and the result. RunContinuationsAsynchronously keeps the awaiting pipe handler from
    /// running inline on Revit's thread when the result is set.
    /// </summary>
    private sealed class Work {
        public JObject Request = new();
        public DateTime Deadline;
        public volatile bool Started;
        public TaskCompletionSource<JObject> Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly ConcurrentQueue<Work> _queue = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Keyed by request_id. A repeat connection with the same id attaches to the existing Work
    /// instead of queuing it again. Its count is checked against the 10000 cap.
    /// </summary>
    private readonly ConcurrentDictionary<string, Work> _accepted = new();
    private readonly object _acceptLock = new();
    /// <summary>
    /// Sixteen slots. Serve takes one before creating each pipe instance, and HandleClient releases
    /// it, so listening and connected instances together never exceed sixteen.
    /// </summary>
    private readonly SemaphoreSlim _clients = new(16);
    /// <summary>
    /// Unique per startup. Clients learn it from the "pipe" field of the session file written by
    /// Heartbeat.
    /// </summary>
    private readonly string _pipeName = $"GarneviaRevitPilot-{Environment.ProcessId}-{Guid.NewGuid():N}";
    private ExternalEvent? _event;
    private NamedPipeServerStream? _pipe;
    private Timer? _heartbeatTimer;
    private string _sessionPath = "";
    private readonly object _stateLock = new();
    private DateTime _lastHeartbeat;
    private JObject? _pendingDialog;
    private JObject? _lastDialog;
    private JObject? _lastFailures;
    private JObject? _activeRequest;
    // The running request's policy lives on PilotCommands, whose write steps prepare their transactions with it.
    private WarningPolicy? _warningPolicy { get => PilotCommands.Policy; set => PilotCommands.Policy = value; }
    private JArray _lastWarningDecisions = new();
    /// <summary>
    /// Only Execute touches this, on Revit's thread, so it needs no lock. It keeps each finished
    /// response by request_id.
    /// </summary>
    private readonly Dictionary<string, JObject> _completed = new();

    /// <summary>
    /// The snapshot is deep-cloned so that later changes to the fields do not show up in a response
    /// already built. Heartbeat calls this while already holding _stateLock, which works because C#
    /// locks are reentrant.
    /// </summary>
    private JObject Observation() {
        lock (_stateLock) return new JObject { ["pending_dialog"] = _pendingDialog?.DeepClone(), ["last_dialog"] = _lastDialog?.DeepClone(), ["last_failures"] = _lastFailures?.DeepClone(), ["active_request"] = _activeRequest?.DeepClone(), ["queued_requests"] = _queue.Count, ["warning_decisions"] = _lastWarningDecisions.DeepClone() };
    }

    /// <summary>
    /// Marks the dialog as pending and keeps a copy as the last dialog. If the active policy
    /// handles it (Dialog returns true), the dialog is marked resumed at once. Policy exceptions
    /// are audited rather than rethrown into Revit.
    /// </summary>
    private void DialogShowing(object? sender, DialogBoxShowingEventArgs e) {
        lock (_stateLock) {
            _pendingDialog = new JObject {
                ["dialog_id"] = e.DialogId,
                ["utc"] = DateTime.UtcNow.ToString("O"),
                ["message"] = (e as TaskDialogShowingEventArgs)?.Message ?? (e as MessageBoxShowingEventArgs)?.Message,
                ["state"] = "shown_waiting_for_revit_resume"
            };
            // This is a separate copy, so Resumed can stamp state on _lastDialog while
            // _pendingDialog is cleared.
            _lastDialog = (JObject)_pendingDialog!.DeepClone();
        }
        try {
            if (_warningPolicy?.Dialog(e) is true) Resumed();
            if (_warningPolicy is not null) lock (_stateLock) _lastWarningDecisions = (JArray)_warningPolicy.Decisions.DeepClone();
        } catch (Exception ex) {
            Audit("dialog_policy", new JObject { ["ok"] = false, ["error"] = ex.Message });
        }
        Heartbeat();
    }

    /// <summary>
    /// Records the failure messages before the policy sees them and tags them with the running
    /// request's id. When no request is running, that id is null. Any exception is swallowed so
    /// nothing propagates into Revit's failure processing.
    /// </summary>
    private void FailuresProcessing(object? sender, Autodesk.Revit.DB.Events.FailuresProcessingEventArgs e) {
        try {
            var failures = new JArray(e.GetFailuresAccessor().GetFailureMessages().Select(f => new JObject {
                ["description"] = f.GetDescriptionText(),
                ["severity"] = f.GetSeverity().ToString(),
                ["failure_id"] = f.GetFailureDefinitionId().Guid.ToString(),
                ["element_ids"] = new JArray(f.GetFailingElementIds().Select(id => id.Value))
            }));
            lock (_stateLock) _lastFailures = new JObject { ["utc"] = DateTime.UtcNow.ToString("O"), ["request_id"] = _activeRequest?["request_id"]?.DeepClone(), ["messages"] = failures };
            Heartbeat();
            _warningPolicy?.Process(sender, e);
            if (_warningPolicy is not null) lock (_stateLock) _lastWarningDecisions = (JArray)_warningPolicy.Decisions.DeepClone();
            Heartbeat();
        } catch { }
    }

    /// <summary>
    /// A "revit_resumed" stamp is added only when a dialog was actually pending; in every case the
    /// pending slot is cleared. Idle calls this on every idle tick, so a dialog still pending at
    /// the next idle is treated as closed.
    /// </summary>
    private void Resumed() {
        lock (_stateLock) {
            if (_pendingDialog is not null && _lastDialog is not null) {
                _lastDialog["state"] = "revit_resumed";
                _lastDialog["resumed_utc"] = DateTime.UtcNow.ToString("O");
            }
            _pendingDialog = null;
        }
    }

    /// <summary>
    /// The session path must be set before the first Heartbeat. The external event exists before
    /// Serve starts, so handlers can raise it. Any startup error is shown in a dialog and the
    /// add-in reports Failed.
    /// </summary>
    public Result OnStartup(UIControlledApplication app) {
        try {
            Directory.CreateDirectory(Path.Combine(Root, "sessions"));
            _sessionPath = Path.Combine(Root, "sessions", Environment.ProcessId + ".json");
            _event = ExternalEvent.Create(this);
            app.Idling += Idle;
            app.DialogBoxShowing += DialogShowing;
            app.ControlledApplication.FailuresProcessing += FailuresProcessing;
            app.ControlledApplication.DocumentOpened += DocumentOpened;
            app.ControlledApplication.DocumentChanged += DocumentChanged;
            Heartbeat();
            // The timer runs on a thread-pool thread, so the session file keeps updating even
            // while Revit is busy and raises no Idling events.
            _heartbeatTimer = new Timer(_ => Heartbeat(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            _ = Task.Run(Serve);
            return Result.Succeeded;
        } catch (Exception e) {
            TaskDialog.Show("Garnevia Revit Pilot", e.Message);
            return Result.Failed;
        }
    }

    private void Idle(object? sender, IdlingEventArgs e) {
        // Pending is read before Resumed clears it, so a dialog that has just closed forces an
        // immediate heartbeat publishing its "revit_resumed" state.
        bool pending; lock (_stateLock) pending = _pendingDialog is not null; Resumed();
        if (pending || (DateTime.UtcNow - _lastHeartbeat).TotalSeconds >= 5) Heartbeat();
        // A second raise path that sits alongside HandleClient's Raise, so work still in the queue
        // gets another chance to be drained.
        if (!_queue.IsEmpty) _event?.Raise();
    }
    private void DocumentChanged(object? sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e) { try { PilotCommands.Changed(e); } catch { } }
    private void DocumentOpened(object? sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs e) => PilotCommands.Opened(e.Document);
    /// <summary>
    /// Writes to a .tmp file and then moves it over the session file, so readers see a complete
    /// JSON file. Holding _stateLock serializes the timer, idle and request callers, which share
    /// one temp file. IO errors are ignored.
    /// </summary>
    private void Heartbeat() {
        lock (_stateLock) {
            _lastHeartbeat = DateTime.UtcNow;
            var status = new JObject { ["pid"] = Environment.ProcessId, ["pipe"] = _pipeName, ["version"] = Version, ["heartbeat_utc"] = _lastHeartbeat.ToString("O"), ["exe"] = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName, ["assembly"] = System.Reflection.Assembly.GetExecutingAssembly().Location };
            status["observation"] = Observation();
            try { File.WriteAllText(_sessionPath + ".tmp", status.ToString()); File.Move(_sessionPath + ".tmp", _sessionPath, true); } catch { }
        }
    }
    private async Task Serve() {
        while (!_stop.IsCancellationRequested) {
            NamedPipeServerStream? pipe = null; var slot = false;
            try {
                await _clients.WaitAsync(_stop.Token);
                slot = true;
                pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, -1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                // _pipe exposes the listening instance so OnShutdown can dispose it and break the
                // wait. It is cleared once a client connects.
                _pipe = pipe; await pipe.WaitForConnectionAsync(_stop.Token); _pipe = null;
                // Ownership of the pipe and the semaphore slot passes to HandleClient. Nulling the
                // pipe and resetting slot stops the finally block from disposing or releasing
                // them.
                _ = HandleClient(pipe); pipe = null; slot = false;
            } catch (Exception e) when (!_stop.IsCancellationRequested) { Audit("transport", new JObject { ["error"] = e.Message }); }
            finally { pipe?.Dispose(); if (slot) _clients.Release(); }
        }
    }
    private async Task HandleClient(NamedPipeServerStream pipe) {
        try {
            using (pipe) {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // One 10-second budget covers reading the request, the one-second wait and writing
                // the reply.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
                var text = new StringBuilder();
                var buffer = new char[1];
                // Reads one char at a time and stops at the first newline or end of stream. Input
                // over 262144 chars is rejected.
                while (await reader.ReadAsync(buffer.AsMemory(), timeout.Token) > 0 && buffer[0] != '\n') {
                    text.Append(buffer[0]);
                    if (text.Length > 262144) throw new InvalidDataException("Request too large");
                }
                var response = new JObject();
                try {
                    var request = JObject.Parse(text.ToString());
                    var id = (string?)request["request_id"] ?? "";
                    if (id.Length < 8 || id.Length > 100) throw new InvalidDataException("request_id required (8-100 characters)");
                    // A transport-only status is answered here without queuing, so it responds
                    // even while Revit cannot run the event.
                    if ((string?)request["action"] == "status" && (bool?)request["args"]?["transport_only"] is true)
                        response = new JObject { ["ok"] = true, ["data"] = new JObject { ["connected"] = true, ["version"] = Version, ["model_status_included"] = false, ["observation"] = Observation() }, ["request_id"] = id };
                    else {
                    Work work;
                    // Lookup and insert happen under one lock, so two connections with the same
                    // new id cannot both enqueue. The same id with a different payload is
                    // rejected.
                    lock (_acceptLock) {
                        if (_accepted.TryGetValue(id, out var existing)) {
                            if (!JToken.DeepEquals(existing.Request, request)) throw new InvalidDataException("request_id reused with different payload");
                            work = existing;
                        } else {
                            // At most 128 requests wait in the queue and at most 10000 are ever
                            // accepted. Past either cap, the request is refused before it is
                            // registered.
                            if (_queue.Count >= 128 || _accepted.Count >= 10000) throw new InvalidOperationException("Request capacity reached; no request accepted");
                            work = new Work { Request = request, Deadline = DateTime.UtcNow.AddMinutes(5) };
                            _accepted[id] = work;
                            _queue.Enqueue(work);
                        }
                    }
                    _event?.Raise();
                    // If the work finishes within one second, its real response is returned.
                    // Otherwise the client gets ok=true with execution_completed=false. For
                    // example, a 3-second command first reports "running". A resend after it
                    // finishes finds the same Work, whose completed task returns the result
                    // immediately.
                    response = await Task.WhenAny(work.Completion.Task, Task.Delay(1000, timeout.Token)) == work.Completion.Task ? await work.Completion.Task : new JObject { ["ok"] = true, ["data"] = new JObject { ["execution_completed"] = false, ["execution_state"] = work.Started ? "running" : "queued", ["request_id"] = id, ["expires_before_start_utc"] = work.Deadline.ToString("O"), ["message"] = "연결됨 · Revit 작업 가능 시점 대기. 대화상자를 닫으면 이어서 실행합니다.", ["retry"] = "Resend the identical payload with the SAME request_id to retrieve completion.", ["observation"] = Observation() }, ["request_id"] = id };
                    }
                } catch (Exception e) { response = new JObject { ["ok"] = false, ["error"] = e.Message, ["observation"] = Observation() }; }
                await writer.WriteLineAsync(response.ToString(Newtonsoft.Json.Formatting.None).AsMemory(), timeout.Token);
            }
        } catch (Exception e) when (!_stop.IsCancellationRequested) { Audit("transport", new JObject { ["error"] = e.Message }); }
        finally { _clients.Release(); }
    }

    /// <summary>
    /// Runs on Revit's thread and drains the whole queue in one call.
    /// </summary>
    public void Execute(UIApplication app) {
        while (_queue.TryDequeue(out var work)) {
            var request = work.Request;
            var id = (string?)request["request_id"] ?? "";
            // An id that has already finished gets its stored response and is not run again.
            if (_completed.TryGetValue(id, out var replay)) { work.Completion.TrySetResult(replay); continue; }
            JObject response;
            try {
                if (id.Length < 8 || id.Length > 100) throw new InvalidDataException("request_id required (8-100 characters)");
                // The deadline is five minutes after acceptance. Work that has not started by then
                // fails without touching the model.
                if (DateTime.UtcNow > work.Deadline) throw new TimeoutException("Request expired before execution; no changes made");
                work.Started = true;
                lock (_stateLock) _activeRequest = new JObject { ["request_id"] = id, ["action"] = request["action"]?.DeepClone(), ["started_utc"] = DateTime.UtcNow.ToString("O") };
                Heartbeat();
                // test_warning_policy always runs in observe mode. Other actions use
                // args.warning_policy, which may be absent.
                var policyBody = (string?)request["action"] == "test_warning_policy" ? new JObject { ["mode"] = "observe" } : (request["args"]?["warning_policy"] as JObject);
                _warningPolicy = new WarningPolicy(policyBody);
                lock (_stateLock) _lastWarningDecisions = new JArray();
                response = new JObject { ["ok"] = true, ["data"] = PilotCommands.Execute(app, request) };
            } catch (Exception ex) { response = new JObject { ["ok"] = false, ["error"] = ex.GetBaseException().Message }; }
            // A dialog left pending by the command is cleared before the next request starts.
            Resumed();
            if (_warningPolicy is not null) {
                lock (_stateLock) _lastWarningDecisions = (JArray)_warningPolicy.Decisions.DeepClone();
                response["warning_decisions"] = _lastWarningDecisions.DeepClone();
            }
            // Clearing the policy means dialogs and failures between requests are only recorded,
            // not decided.
            _warningPolicy = null;
            lock (_stateLock) _activeRequest = null;
            Heartbeat();
            response["request_id"] = id;
            // The response is stored before completion is signalled, so any later lookup of this
            // id finds it.
            _completed[id] = response;
            Audit((string?)request["action"] ?? "unknown", response);
            work.Completion.TrySetResult(response);
        }
    }
    /// <summary>
    /// Appends one compact JSON line per call to a file named by the local date, while the line
    /// itself carries a UTC timestamp. Write errors are ignored.
    /// </summary>
    internal static void Audit(string action, JObject response) {
        try {
            Directory.CreateDirectory(Root);
            File.AppendAllText(Path.Combine(Root, "pilot-" + DateTime.Today.ToString("yyyyMMdd") + ".jsonl"), new JObject { ["utc"] = DateTime.UtcNow.ToString("O"), ["action"] = action, ["ok"] = response["ok"], ["error"] = response["error"], ["request_id"] = response["request_id"] }.ToString(Newtonsoft.Json.Formatting.None) + "\n");
        } catch { }
    }
    public string GetName() => "Garnevia Revit Pilot";
    /// <summary>
    /// Unsubscribes every handler added in OnStartup, then stops the timer, cancels Serve and
    /// disposes the listening pipe and the event. It also deletes the session file, so clients no
    /// longer find this process.
    /// </summary>
    public Result OnShutdown(UIControlledApplication app) { app.DialogBoxShowing -= DialogShowing; app.ControlledApplication.FailuresProcessing -= FailuresProcessing; app.Idling -= Idle; app.ControlledApplication.DocumentOpened -= DocumentOpened; app.ControlledApplication.DocumentChanged -= DocumentChanged; _heartbeatTimer?.Dispose(); _stop.Cancel(); _pipe?.Dispose(); _event?.Dispose(); try { File.Delete(_sessionPath); } catch { } return Result.Succeeded; }
}
