/*
 * Serves element data from the open Revit document to a local client over a named pipe. A
 * background loop accepts one connection at a time and stores the request in a shared pending
 * slot. It raises an external event so that Execute runs on Revit's thread and completes the
 * request. The loop then writes the JSON reply. In lookup mode the client first sends a filter,
 * and a search with several hits returns a token plus a candidate list. A follow-up "matches"
 * request must echo that token with the chosen IDs before geometry is sent.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Garnevia.PilotPane;
/// <summary>
/// Each instance owns one pipe and one pending slot, so a lookup instance and a selection instance
/// can run side by side.
/// </summary>
sealed class DraftSelection : IExternalEventHandler, IDisposable {
    readonly ExternalEvent signal;
    /// <summary>
    /// These three fields describe the last multi-hit search. They are written and read only inside
    /// Snapshot on Revit's thread, and a "matches" request is accepted only against them.
    /// </summary>
    Document? lastDocument;
    string? lastSearch;
    HashSet<long> lastMatches = new HashSet<long>();
    /// <summary>
    /// Handoff slot between the pipe loop and Execute; it holds at most one request at a time.
    /// </summary>
    Request? pending;
    readonly bool lookup;
    readonly CancellationTokenSource stop = new();
    public DraftSelection(bool lookup = false) {
        this.lookup = lookup;
        signal = ExternalEvent.Create(this);
        Task.Run(Listen);
    }
    async Task Listen() {
        string pipeName = lookup ? "GarneviaDraftLookup" : "GarneviaDraftSelection";
        while (!stop.IsCancellationRequested) {
            try {
                // The process ID suffix gives each Revit process its own pipe, and maxInstances 1
                // serves clients one after another.
                using var pipe = new NamedPipeServerStream($"{pipeName}-{Environment.ProcessId}",
                    lookup ? PipeDirection.InOut : PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stop.Token);
                Filter? filter = null;
                if (lookup) {
                    using var inputTimeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    inputTimeout.CancelAfter(TimeSpan.FromSeconds(4));
                    using var reader = new StreamReader(pipe, leaveOpen: true);
                    var line = await reader.ReadLineAsync(inputTimeout.Token);
                    // Closing the pipe without a reply drops empty or oversized input; the using
                    // disposes it when continue leaves the iteration.
                    if (line is null || line.Length > 12_000) {
                        continue;
                    }
                    filter = JsonSerializer.Deserialize<Filter>(line, FilterJson);
                    // Unknown kinds, blank values and values over 250 characters are dropped the
                    // same silent way.
                    if (filter is not { Kind: "id" or "name" or "family" or "matches" } || string.IsNullOrWhiteSpace(filter.Value) || filter.Value.Length > 250) {
                        continue;
                    }
                }
                var request = new Request(filter, new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously));
                // Publishing the request before Raise ensures Execute finds it when Revit runs the
                // event.
                Interlocked.Exchange(ref pending, request);
                object reply;
                try {
                    var raised = signal.Raise();
                    // Any Raise result other than Accepted or Pending gets an immediate error
                    // reply. Otherwise the loop waits up to 15 seconds for Execute to complete the
                    // request.
                    reply = raised is ExternalEventRequest.Accepted or ExternalEventRequest.Pending ? await request.Reply.Task.WaitAsync(TimeSpan.FromSeconds(15), stop.Token) : (object)new { error = "Revit이 다른 명령을 처리 중입니다." };
                } catch (TimeoutException) {
                    reply = new { error = "Revit 명령이나 대화상자를 닫고 다시 요청하세요." };
                } finally { Interlocked.CompareExchange(ref pending, null, request); }
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                // Writing the reply is capped at 8 seconds so that a client that stops reading
                // cannot block the loop.
                await JsonSerializer.SerializeAsync(pipe, reply, cancellationToken: timeout.Token);
            } catch (OperationCanceledException) { }
            catch (JsonException) { }
            catch (IOException) { await Task.Delay(200); }
            catch (Exception) when (stop.IsCancellationRequested) { break; }
        }
    }
    public string GetName() => "Garnevia Draft selection";
    /// <summary>
    /// Cancelling stop ends the wait for a connection and any pending wait, and the loop then
    /// exits.
    /// </summary>
    public void Dispose() {
        stop.Cancel();
        signal.Dispose();
    }
    /// <summary>
    /// Runs on Revit's thread. TrySetResult is used because the waiter may already have given up,
    /// and an exception becomes an error object instead of escaping into Revit.
    /// </summary>
    public void Execute(UIApplication app) {
        var request = Volatile.Read(ref pending);
        if (request is null) {
            return;
        }
        try { request.Reply.TrySetResult(Snapshot(app.ActiveUIDocument, request.Filter)); }
        catch (Exception ex) { request.Reply.TrySetResult(new { error = ex.Message }); }
    }
    /// <summary>
    /// Converts feet to metres and maps Revit (x, y, z) to (x, z, -y), so height lands on the
    /// second axis.
    /// </summary>
    static double[] Point(XYZ p) => [p.X * 0.3048, p.Z * 0.3048, -p.Y * 0.3048];
    record Filter(string Kind, string Value, string[]? Ids = null);
    // Clients send the filter in lower or camel case, as all other JSON here: {"kind", "value", "ids"}.
    static readonly JsonSerializerOptions FilterJson = new(JsonSerializerDefaults.Web);
    record Request(Filter? Filter, TaskCompletionSource<object?> Reply);
    static ICollection<ElementId> Find(Document doc, Filter filter) {
        if (filter.Kind == "id") {
            // A positive number is used as an element ID, and any other text is looked up as a
            // unique ID string. Element types are never returned.
            Element? first = long.TryParse(filter.Value, out long id) && id > 0 ? doc.GetElement(new ElementId(id)) : doc.GetElement(filter.Value);
            return first is not null and not ElementType ? [first.Id] : new List<ElementId>();
        }
        using var collector = new FilteredElementCollector(doc);
        var types = new Dictionary<ElementId, string>();
        bool Matches(Element e) {
            // Elements without a category, and Family definitions, never match.
            if (e.Category is null || e is Family) { return false; }
            if (filter.Kind == "name") { return string.Equals(e.Name, filter.Value, StringComparison.OrdinalIgnoreCase); }
            var typeId = e.GetTypeId();
            if (!types.TryGetValue(typeId, out var family)) {
                // Family names are cached per type ID, and an empty string is stored when the type
                // is not an ElementType. Many instances sharing a type cost one lookup.
                types[typeId] = family = (doc.GetElement(typeId) as ElementType)?.FamilyName ?? "";
            }
            return string.Equals(family, filter.Value, StringComparison.OrdinalIgnoreCase);
        }
        // Taking 2001 is enough for Snapshot to tell that more than 2000 elements matched, without
        // collecting them all.
        return collector.WhereElementIsNotElementType().Where(Matches).Select(e => e.Id).Take(2001).ToList();
    }
    object Snapshot(UIDocument? ui, Filter? filter) {
        if (ui is null) {
            throw new InvalidOperationException("Revit에서 문서를 여세요.");
        }
        ICollection<ElementId> ids;
        if (filter?.Kind == "matches") {
            // A "matches" request must name the same live document and the exact token from the
            // last search. It must list between 1 and 200 IDs.
            if (lastDocument is null || !lastDocument.IsValidObject || !ui.Document.Equals(lastDocument) ||
                filter.Value != lastSearch || filter.Ids is null || filter.Ids.Length is > 200 or 0) {
                throw new InvalidOperationException("Revit 문서나 검색 결과가 바뀌었습니다. 다시 검색하세요.");
            }
            ids = filter.Ids.Distinct().Select(raw => {
                // Each ID must come from the stored result set. One bad ID fails the whole
                // request.
                if (!long.TryParse(raw, out long id) || !lastMatches.Contains(id)) {
                    throw new InvalidOperationException("검색 결과에 없는 객체입니다.");
                }
                return new ElementId(id);
            }).ToList();
        } else {
            // With no filter the current Revit selection is exported. A filter that finds exactly
            // one element falls through to export as well.
            ids = filter is null ? ui.Selection.GetElementIds() : Find(ui.Document, filter);
            if (filter is not null && ids.Count == 0) { throw new InvalidOperationException("현재 Revit 문서에서 일치하는 배치 객체가 없습니다."); }
            if (filter is not null && ids.Count > 1) {
                if (ids.Count > 2000) { throw new InvalidOperationException("일치하는 객체가 2,000개를 넘습니다. 객체 이름이나 ID로 좁혀 주세요."); }
                // A new random token replaces the previous search, so candidate lists returned
                // earlier stop being accepted.
                lastSearch = Guid.NewGuid().ToString("N");
                lastDocument = ui.Document;
                lastMatches = [.. ids.Select(id => id.Value)];
                return new { search = lastSearch, matches = ids.Select(id => ui.Document.GetElement(id)).Select(e => new { id = e.Id.Value.ToString(), name = e.Name, category = e.Category?.Name }).ToList() };
            }
        }
        if (ids.Count == 0) {
            throw new InvalidOperationException("Revit에서 가져올 객체를 먼저 선택하세요.");
        }
        if (ids.Count > 200) {
            throw new InvalidOperationException("객체를 한 번에 200개 이하로 선택하세요.");
        }
        var models = new List<object>();
        // One budget is shared by all elements in the request. Curve points and mesh triangles
        // both draw from it, and going below zero fails the whole request. For example, three
        // meshes of 25,000 triangles leave -15,000 after the third.
        int remaining = 60_000;
        FamilyInstance? familyInstance = null;
        using var options = new Options { DetailLevel = ViewDetailLevel.Medium };
        foreach (var id in ids) {
            if (ui.Document.GetElement(id) is not Element element) { continue; }
            // Bound curves such as model lines are exported as 2D points in their sketch plane's
            // X/Y axes, in metres, along with the plane's origin and axes.
            if (element is CurveElement { GeometryCurve.IsBound: true } profile) {
                var curve = profile.GeometryCurve;
                var basis = profile.SketchPlane.GetPlane();
                double[][] points = curve.Tessellate().Select(pt => new[] {
                    (pt - basis.Origin).DotProduct(basis.XVec) * 0.3048,
                    (pt - basis.Origin).DotProduct(basis.YVec) * 0.3048 }).ToArray();
                remaining -= points.Length;
                if (remaining < 0) { throw new InvalidOperationException("선택 형상이 너무 큽니다. 객체를 나눠 가져오세요."); }
                // The normal and x vectors use the same axis swap as Point but are not scaled,
                // because they are directions.
                models.Add(new { name = element.Name, id = id.Value.ToString(), category = element.Category?.Name, profile = new { points, plane = new { anchor = Point(basis.Origin), normal = new[] { basis.Normal.X, basis.Normal.Z, -basis.Normal.Y }, x = new[] { basis.XVec.X, basis.XVec.Z, -basis.XVec.Y } } } });
                continue;
            }
            var positions = new List<double>();
            // Reset per element so that LengthParameter reads only the current element's instance.
            familyInstance = null;
            void Append(Mesh mesh) {
                remaining -= mesh.NumTriangles;
                if (remaining < 0) { throw new InvalidOperationException("선택 형상이 너무 큽니다. 객체를 나눠 가져오세요."); }
                for (var i = 0; i < mesh.NumTriangles; i++) {
                    MeshTriangle triangle = mesh.get_Triangle(i);
                    for (var j = 0; j < 3; j++) { positions.AddRange(Point(triangle.get_Vertex(j))); }
                }
            }
            // Solids are triangulated face by face, and meshes are taken as they are. Nested
            // instances are visited through GetInstanceGeometry. Each vertex adds three numbers to
            // positions.
            void Visit(GeometryElement? geometry) {
                if (geometry is null) { return; }
                foreach (GeometryObject item in geometry) {
                    if (item is Solid solid) { foreach (Face face in solid.Faces) { Append(face.Triangulate()); } }
                    else if (item is Mesh mesh) { Append(mesh); }
                    else if (item is GeometryInstance instance) { Visit(instance.GetInstanceGeometry()); }
                }
            }
            Visit(element.get_Geometry(options));
            // Elements with no triangles are skipped, and they count toward omitted.
            if (positions.Count == 0) { continue; }
            object? anchor = null;
            if (element is Wall { Location: LocationCurve { Curve: Line or Arc } wallLocation } wall && wall.Width > 0) {
                var curve = wallLocation.Curve;
                double bottom = double.PositiveInfinity, top = double.NegativeInfinity;
                // Indices 1, 4, 7 and so on are the height coordinates after Point's swap. With a
                // bottom of 0 and a top of 3, centerY is 1.5 and height is 3.
                for (int i = 1; i < positions.Count; i += 3) { bottom = Math.Min(bottom, positions[i]); top = Math.Max(top, positions[i]); }
                if (top > bottom && curve.IsBound) { anchor = new { start = Point(curve.GetEndPoint(0)), end = Point(curve.GetEndPoint(1)), mid = Point(curve.Evaluate(0.5, true)), arc = curve is Arc, centerY = (top + bottom) / 2, height = top - bottom, depth = wall.Width * 0.3048 }; }
            }
            object? opening = null;
            // A family instance hosted by a wall gets its insertion point and size.
            if (element is FamilyInstance { Host: Wall } windowDoor) {
                familyInstance = windowDoor;
                if (windowDoor.Location is LocationPoint location) {
                    opening = new { point = Point(location.Point), width = LengthParameter(HostedDraftInsert.SizeKey(windowDoor, true)), height = LengthParameter(HostedDraftInsert.SizeKey(windowDoor, false)) };
                }
            }
            models.Add(new { name = element.Name, category = element.Category?.Name, id = id.Value.ToString(), positions, anchor, opening, host = (element as FamilyInstance)?.Host?.Id.Value.ToString(), family = (element as FamilyInstance)?.Symbol.FamilyName });
        }
        // Omitted counts requested IDs that were missing or had no geometry.
        return new { models, omitted = ids.Count - models.Count };
        // Reads the type parameter first and the instance parameter second, and returns null when
        // both are absent. The result is in metres.
        double? LengthParameter(BuiltInParameter key) => (familyInstance!.Symbol.get_Parameter(key)?.AsDouble() ?? familyInstance.get_Parameter(key)?.AsDouble()) * 0.3048;
    }
}
