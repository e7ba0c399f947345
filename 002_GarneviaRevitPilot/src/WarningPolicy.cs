/*
 * Applies a configurable policy to Revit failure processing when a transaction commits, and tests
 * it against throwaway copies of the active document. WarningPolicy is built from a JSON policy
 * object. Prepare adjusts a transaction's failure handling options, and Process, attached to the
 * application's FailuresProcessing event, records each choice it makes in Decisions. Process acts
 * only when every pending failure is a warning with one of four room failure definitions;
 * otherwise it records an observe decision and leaves Revit's handling alone. WarningPolicyFixture
 * copies the saved document once per mode, adds two new rooms, commits with the policy subscribed,
 * and checks the transaction status and room counts.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json.Linq;

namespace Garnevia.Revit.Pilot;

internal sealed class WarningPolicy
{
    private readonly string _mode;
    private readonly HashSet<string> _roomUids;
    private readonly string? _documentPath;
    /// <summary>
    /// Set once cancel or delete_rooms has acted, so later Process calls on the same instance
    /// return without touching the failures or adding a decision.
    /// </summary>
    private bool _handled;

    public JArray Decisions { get; } = [];

    internal WarningPolicy(JObject? policy)
    {
        // A null policy or missing mode falls back to confirm; any other unlisted string is
        // rejected here rather than during processing.
        _mode = (string?)policy?["mode"] ?? "confirm";
        if (!new[] { "observe", "confirm", "cancel", "delete_rooms" }.Contains(_mode))
            throw new ArgumentException("Unknown warning_policy.mode");
        // Null entries are dropped and duplicate ids collapse in the set; a missing or non-array
        // room_unique_ids gives an empty set.
        _roomUids = new((policy?["room_unique_ids"] as JArray ?? []).Values<string>().Where(x => x is not null)!);
        _documentPath = (string?)policy?["document_path"];
        if (_mode == "delete_rooms" && (_roomUids.Count == 0 || string.IsNullOrWhiteSpace(_documentPath)))
            throw new ArgumentException("delete_rooms requires document_path and explicit room_unique_ids");
    }

    /// <summary>
    /// Only the failure definition is compared here; Process checks the severity separately.
    /// </summary>
    private static bool KnownRoomWarning(FailureMessageAccessor failure) =>
        failure.GetFailureDefinitionId() == BuiltInFailures.RoomFailures.RoomsInSameRegionRooms ||
        failure.GetFailureDefinitionId() == BuiltInFailures.RoomFailures.RoomNotEnclosedRooms ||
        failure.GetFailureDefinitionId() == BuiltInFailures.RoomFailures.RoomsInSameRegion ||
        failure.GetFailureDefinitionId() == BuiltInFailures.RoomFailures.RoomNotEnclosed;

    internal void Process(object? sender, FailuresProcessingEventArgs e)
    {
        var accessor = e.GetFailuresAccessor();
        var failures = accessor.GetFailureMessages();
        // Observe mode and an empty failure list return without recording a decision.
        if (_mode == "observe" || failures.Count == 0) return;
        // One unrecognized or non-warning failure blocks the whole batch, e.g. three room warnings
        // plus one error are all left to Revit.
        if (failures.Any(f => f.GetSeverity() != FailureSeverity.Warning || !KnownRoomWarning(f)))
        {
            Decisions.Add(new JObject { ["action"] = "observe", ["reason"] = "unknown_or_mixed_failure" });
            return;
        }

        if (_mode == "confirm")
        {
            // Confirm never changes the processing result; it only reports whether forced modal
            // handling means a user must confirm the warnings.
            var forced = accessor.GetFailureHandlingOptions().GetForcedModalHandling();
            Decisions.Add(new JObject
            {
                ["action"] = forced ? "observe" : "confirm",
                ["method"] = "preserve_room_warnings",
                ["warning_count"] = failures.Count,
                ["manual_confirmation_required"] = forced,
            });
            return;
        }

        if (_handled) return;
        if (_mode == "cancel")
        {
            var options = accessor.GetFailureHandlingOptions();
            // Clearing after rollback discards the failures instead of keeping them for display
            // once the transaction is rolled back.
            options.SetClearAfterRollback(true);
            accessor.SetFailureHandlingOptions(options);
            e.SetProcessingResult(FailureProcessingResult.ProceedWithRollBack);
            _handled = true;
            Decisions.Add(new JObject { ["action"] = "cancel", ["result"] = "rollback_requested" });
            return;
        }

        var doc = accessor.GetDocument();
        var failingIds = failures.SelectMany(f => f.GetFailingElementIds()).ToHashSet();
        // A UniqueId that resolves to nothing gives null, which then fails the Room test below and
        // blocks deletion.
        var rooms = _roomUids.Select(uid => doc.GetElement(uid)!).ToList();
        // The path must match ignoring case, and every listed element must be a Room with zero
        // area that appears among the failing elements; a single mismatch skips deletion entirely.
        if (!string.Equals(doc.PathName, _documentPath, StringComparison.OrdinalIgnoreCase) || rooms.Any(r =>
            r is not Room room || room.Area > 0 || !failingIds.Contains(room.Id)))
        {
            Decisions.Add(new JObject { ["action"] = "observe", ["reason"] = "delete_target_mismatch_or_positive_area" });
            return;
        }
        var ids = rooms.Select(r => r.Id).ToList();
        // Revit is asked first, so a refused deletion is recorded as observe rather than
        // attempted.
        if (!accessor.IsElementsDeletionPermitted(ids))
        {
            Decisions.Add(new JObject { ["action"] = "observe", ["reason"] = "revit_disallows_deletion" });
            return;
        }
        accessor.DeleteElements(ids);
        _handled = true;
        Decisions.Add(new JObject
        {
            ["action"] = "delete_rooms",
            ["room_unique_ids"] = new JArray(_roomUids),
            ["result"] = "resolution_requested",
        });
        // The fixture expects the listed room still to be counted afterwards, with no location and
        // zero area.
        e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
    }

    /// <summary>
    /// Always returns false and leaves the event arguments unchanged.
    /// </summary>
    internal bool Dialog(DialogBoxShowingEventArgs e) => false;

    /// <summary>
    /// Must run before Commit, because options are read from the transaction when failures are
    /// processed; other modes leave the transaction's options unchanged.
    /// </summary>
    internal void Prepare(Transaction transaction)
    {
        if (_mode != "confirm") return;
        var options = transaction.GetFailureHandlingOptions();
        options.SetForcedModalHandling(false);
        options.SetDelayedMiniWarnings(true);
        transaction.SetFailureHandlingOptions(options);
    }
}

internal static class WarningPolicyFixture
{
    internal static JObject Run(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No document");
        // An unmodified, saved, non-workshared document that has no open transaction is required,
        // so the file on disk matches what is open and can be copied.
        if (doc.IsModified || doc.IsModifiable || doc.IsWorkshared || string.IsNullOrEmpty(doc.PathName))
            throw new InvalidOperationException("Test requires an unmodified saved local non-workshared document");
        // A fresh GUID folder per run keeps File.Copy from colliding with earlier fixtures.
        var dir = Path.Combine(PilotApplication.Root, "warning-fixtures", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var cases = new JArray();
        foreach (var mode in new[] { "confirm", "cancel", "delete_rooms" })
        {
            var copy = Path.Combine(dir, "TEST-ONLY-" + mode + ".rvt");
            File.Copy(doc.PathName, copy);
            var copyDoc = app.Application.OpenDocumentFile(copy);
            try
            {
                // First throws if no room qualifies, and Single throws unless exactly one phase is
                // named Working Drawings.
                var hostRoom = new FilteredElementCollector(copyDoc).OfClass(typeof(SpatialElement)).OfType<Room>()
                    .First(r => r.Area > 0 && r.Location is LocationPoint &&
                        r.get_Parameter(BuiltInParameter.ROOM_PHASE)!.AsElementId() ==
                        copyDoc.Phases.Cast<Phase>().Single(p => p.Name == "Working Drawings").Id);
                var inside = ((LocationPoint)hostRoom.Location).Point;
                var before = new FilteredElementCollector(copyDoc).OfClass(typeof(SpatialElement)).OfType<Room>().Count();
                using var transaction = new Transaction(copyDoc, "TEST ONLY automatic ROOM warning " + mode);
                transaction.Start();
                // The target shares the host room's placement point, while the outside room is
                // offset by 10000 along X and Y; only the outside room is listed for deletion.
                var target = copyDoc.Create.NewRoom(hostRoom.Level, new UV(inside.X, inside.Y));
                var outside = copyDoc.Create.NewRoom(hostRoom.Level, new UV(inside.X + 10000, inside.Y + 10000));
                var targetUid = target.UniqueId;
                var outsideUid = outside.UniqueId;
                var policy = new WarningPolicy(new JObject
                {
                    ["mode"] = mode,
                    ["document_path"] = copy,
                    ["room_unique_ids"] = new JArray(outsideUid),
                });
                policy.Prepare(transaction);
                // A named local function is needed so that the same delegate can be removed in the
                // finally block.
                void OnDialogShowing(object? sender, DialogBoxShowingEventArgs e) => policy.Dialog(e);
                app.Application.FailuresProcessing += policy.Process;
                app.DialogBoxShowing += OnDialogShowing;
                TransactionStatus status;
                // Handlers are removed even if Commit throws, so no policy stays attached to the
                // application.
                try { status = transaction.Commit(); }
                finally
                {
                    app.Application.FailuresProcessing -= policy.Process;
                    app.DialogBoxShowing -= OnDialogShowing;
                }
                var targetExists = copyDoc.GetElement(targetUid) is not null;
                var outsideExists = copyDoc.GetElement(outsideUid) is not null;
                var outsideRoom = copyDoc.GetElement(outsideUid) as Room;
                var outsideUnplaced = outsideRoom?.Location is null && outsideRoom?.Area == 0;
                var after = new FilteredElementCollector(copyDoc).OfClass(typeof(SpatialElement)).OfType<Room>().Count();
                // Confirm expects a commit that keeps both new rooms (before + 2) and leaves
                // warnings in the document. Cancel expects a rollback with the count unchanged.
                // Delete_rooms expects a commit that keeps the target, with the outside room still
                // counted but unplaced.
                var observed = mode == "confirm"
                    ? status == TransactionStatus.Committed && targetExists && after == before + 2 && copyDoc.GetWarnings().Count > 0
                    : mode == "cancel"
                        ? status == TransactionStatus.RolledBack && !targetExists && after == before
                        : status == TransactionStatus.Committed && targetExists && outsideUnplaced && after == before + 2;
                // A run with no recorded decisions fails even if the document state matched, since
                // it shows the policy never acted.
                if (!observed || policy.Decisions.Count == 0) throw new InvalidOperationException("Warning test failed: " + mode + " " + status + " " + policy.Decisions);
                cases.Add(new JObject
                {
                    ["mode"] = mode,
                    ["transaction_status"] = status.ToString(),
                    ["target_exists"] = targetExists,
                    ["outside_room_exists"] = outsideExists,
                    ["outside_room_unplaced"] = outsideUnplaced,
                    ["warnings_retained"] = copyDoc.GetWarnings().Count,
                    ["before_rooms"] = before,
                    ["after_rooms"] = after,
                    ["decisions"] = policy.Decisions,
                });
            }
            finally { copyDoc.Close(false); }
        }
        // The copies are closed without saving, and source_modified reports whether the active
        // document changed during the run.
        return new JObject { ["test_only"] = true, ["source_modified"] = doc.IsModified, ["cases"] = cases };
    }
}
