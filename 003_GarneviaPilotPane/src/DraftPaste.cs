/*
 * Pulls the objects selected in a connected Draft tab from a local pilot HTTP server and recreates
 * them as Revit elements in one transaction. Run probes three fixed loopback ports with keys read
 * from per-port files and insists on exactly one ready connection. It then fetches the selection
 * snapshot and hands it to Revit through an ExternalEvent as a Job, awaiting the Job's completion
 * source. Execute runs when Revit calls the handler, checks the active document against the target
 * key, and builds walls, line sets or meshes. The single queued slot is swapped with Interlocked,
 * so only one of Execute, cancellation, Run's cleanup or Dispose ever takes a given job.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace Garnevia.PilotPane;
/// Brings the objects selected in Draft into Revit through the background pilot connection.
internal sealed class DraftPaste : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Bound to this handler; raising it makes Revit call Execute later, not inline.
    /// </summary>
    private readonly ExternalEvent signal;
    /// <summary>
    /// The one pending job, or null when idle; only Run fills it, and only when it is empty.
    /// </summary>
    private Job? queued;
    /// <summary>
    /// One shared client for every probe and fetch; redirects are not followed, so a 3xx answer
    /// fails EnsureSuccessStatusCode, and each request gives up after 18 seconds.
    /// </summary>
    private static readonly HttpClient client = new(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(18) };
    /// <summary>
    /// Completion is resolved by Execute with the number of pasted items, or faulted or canceled.
    /// </summary>
    private sealed record Job(JsonElement Snapshot, string Target, CancellationToken Token,
        TaskCompletionSource<int> Completion);
    public DraftPaste() => signal = ExternalEvent.Create(this);
    /// <summary>
    /// The whole trimmed text must match, since the pattern is anchored at both ends: an optional
    /// product prefix, the Draft source, object or wall, door and window nouns (possibly joined),
    /// an optional destination, a paste or bring verb, then optional polite endings and a final
    /// period or exclamation mark.
    /// </summary>
    public static bool IsRequest(string text) => Regex.IsMatch(text.Trim(),
        @"^(?:Garnevia\s*)?(?:Draft|드래프트)\s*(?:에서|의)?\s*(?:현재\s*)?(?:선택\s*(?:한|된)?\s*)?(?:객체|개체|요소|(?:곡선\s*|원호\s*)?벽|문|창)(?:들)?(?:\s*(?:과|와|및|,|·|ㆍ|하고)\s*(?:벽|문|창)(?:들)?)*\s*(?:을|를)?\s*(?:(?:가져\s*와서\s*)?(?:(?:이|현재)\s*도면|Revit|레빗)\s*(?:에|으로|로)\s*)?(?:가져\s*와서\s*)?(?:붙여\s*(?:넣어?|넣기)?|가져\s*와|가져오기)\s*(?:해\s*)?(?:줘요?|주세요)?[.!]?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Sends an empty JSON object with the key as a bearer token; the root is cloned because the
    /// parsed document is disposed when the method returns.
    /// </summary>
    private static async Task<JsonElement> Post(int port, string key, string route, CancellationToken token)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/v1/native/{route}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        req.Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(req, token);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        return doc.RootElement.Clone();
    }
    /// Fetches the selection of the single connected Draft tab and pastes it into the target document.
    public async Task<int> Run(string target, CancellationToken token)
    {
        var connections = new List<(int Port, string Key)>();
        foreach (var port in new[] { 47820, 47821, 47822 })
        {
            var path = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "GarneviaPilot", "connections", $"{port}.key");
            // A missing key file means no pilot is listening on that port.
            if (!File.Exists(path)) continue;
            try
            {
                var key = (await File.ReadAllTextAsync(path, token)).Trim();
                var ready = await Post(port, key, "ready", token);
                // A reply without a boolean ready property throws here and is swallowed by the
                // filter below.
                if (ready.GetProperty("ready").GetBoolean()) connections.Add((port, key));
            }
            // A port that fails in any way (no server, timeout, bad key or answer) is skipped;
            // only the caller's cancellation stops the search.
            catch (Exception) when (!token.IsCancellationRequested) { }
        }
        // Both none and several ready tabs are refused, so the paste never guesses which tab to
        // read.
        if (connections.Count != 1)
            throw new InvalidOperationException(connections.Count == 0
                ? "최신 Pilot을 실행하고 Draft AI Pilot 탭을 연결한 뒤 가져올 요소를 선택하세요."
                : "가져올 Draft 탭 하나만 Pilot에 연결하세요.");
        var (selectedPort, selectedKey) = connections[0];
        var snapshot = await Post(selectedPort, selectedKey, "selection", token);
        // A top-level error property in the snapshot becomes the exception message.
        if (snapshot.TryGetProperty("error", out var error))
            throw new InvalidOperationException(error.GetString());
        // Checked before queueing so a canceled call never raises the event.
        token.ThrowIfCancellationRequested();
        var job = new Job(snapshot, target, token,
            new(TaskCreationOptions.RunContinuationsAsynchronously));
        // A second concurrent Run fails at once instead of replacing the job already waiting.
        if (Interlocked.CompareExchange(ref queued, job, null) != null)
            throw new InvalidOperationException("다른 가져오기가 진행 중입니다.");
        // The finally releases the slot if it still holds this job, after a refused Raise or an
        // awaited failure; it does nothing once Execute or cancellation has taken the job.
        try
        {
            if (signal.Raise() is not ExternalEventRequest.Accepted)
                throw new InvalidOperationException("Revit 명령을 마친 뒤 다시 시도하세요.");
            using var reg = token.Register(() =>
                { if (Interlocked.CompareExchange(ref queued, null, job) == job) job.Completion.TrySetCanceled(token); });
            return await job.Completion.Task;
        }
        finally { Interlocked.CompareExchange(ref queued, null, job); }
    }
    /// The key the pane and the paste use to tell documents apart. It lives here, not on the WPF
    /// pane, so the paste runs where WPF does not.
    internal static string DocumentKey(Document doc)
    {
        // Project documents use the project information's id, family documents their owner
        // family's; path and title are appended, so an unsaved document still differs by title.
        string stable = doc.IsFamilyDocument ? doc.OwnerFamily.UniqueId : doc.ProjectInformation?.UniqueId;
        return stable + "|" + doc.PathName + "|" + doc.Title;
    }
    public string GetName() => "Draft 선택 요소 붙여넣기";
    public void Dispose()
    { Interlocked.Exchange(ref queued, null)?.Completion.TrySetCanceled(); signal.Dispose(); }
    public void Execute(UIApplication app)
    {
        // Null here means the job was canceled or disposed before Revit reached it.
        var job = Interlocked.Exchange(ref queued, null);
        if (job is null) return;
        try
        {
            var token = job.Token; token.ThrowIfCancellationRequested();
            var document = app.ActiveUIDocument?.Document;
            // The active view may have switched since Run; the document must be the target,
            // editable and a project.
            if (document is null || DocumentKey(document) != job.Target || document.IsReadOnly
                || document.IsFamilyDocument)
                throw new InvalidOperationException("대상 Revit 프로젝트를 다시 확인하세요.");
            var items = job.Snapshot.GetProperty("items");
            if (items.GetArrayLength() is < 1 or > 200) throw new InvalidDataException("Draft에서 요소를 1~200개 선택하세요.");
            // An exception after Start leaves the transaction uncommitted, and disposing it rolls
            // back everything pasted so far.
            using var transaction = new Transaction(document, GetName());
            transaction.Start();
            var options = transaction.GetFailureHandlingOptions()
                .SetClearAfterRollback(true).SetFailuresPreprocessor(new RollbackErrors());
            transaction.SetFailureHandlingOptions(options);
            // Inserts are created together with their host wall.
            var inserts = items.EnumerateArray().Where(item => item.TryGetProperty("insert", out var defn)
                && defn.ValueKind == JsonValueKind.Object).Select(item => item.GetProperty("insert")).ToList();
            // Keys of the items that carry a wall object; each insert must name one of them.
            var hostKeys = items.EnumerateArray().Where(item => item.TryGetProperty("wall", out var wallDefinition)
                && wallDefinition.ValueKind == JsonValueKind.Object && item.TryGetProperty("key", out _))
                .Select(item => item.GetProperty("key").GetString()).ToHashSet();
            // Checked before anything is created: an insert whose host is w1 fails unless a wall
            // item keyed w1 is in the same selection.
            if (inserts.Any(i => !hostKeys.Contains(i.GetProperty("host").GetString()))) throw new InvalidDataException("선택한 호스트 벽을 찾을 수 없습니다.");
            foreach (var item in items.EnumerateArray())
            {
                // Inserts are skipped here and passed to their wall below.
                if (item.TryGetProperty("insert", out var definition)
                    && definition.ValueKind == JsonValueKind.Object) continue;
                // JSON is Y-up in metres; convert to Revit Z-up feet.
                var values = JsonSerializer.Deserialize<double[]>(item.GetProperty("vertices")) ?? [];
                // Needs whole triples and between 2 and 240,000 points.
                if (values.Length % 3 != 0 || values.Length is < 6 or > 3 * 240_000)
                    throw new InvalidDataException("Draft 좌표 오류");
                var points = new XYZ[values.Length / 3];
                for (var i = 0; i < points.Length; i++)
                {
                    // Example: Draft (3.048, 0, 0.3048) becomes Revit (10, -1, 0); negating depth
                    // keeps the axes right-handed.
                    points[i] = new(values[3 * i] / 0.3048, -values[3 * i + 2] / 0.3048, values[3 * i + 1] / 0.3048);
                    if (!XYZ.IsWithinLengthLimits(points[i])) throw new InvalidDataException("Revit 좌표 범위를 초과했습니다.");
                }
                if (item.TryGetProperty("wall", out var wall) && wall.ValueKind == JsonValueKind.Object)
                {
                    // Each wall receives only the inserts whose host equals its own key.
                    NativeDraftWall.Create(document, wall, points, JsonSerializer.Deserialize<int[]>(
                        item.GetProperty("triangles")), inserts.Where(
                        i => item.TryGetProperty("key", out var k) && k.GetString() == i.GetProperty("host").GetString()).ToList());
                    continue;
                }
                GeometryObject[] geometry;
                if (item.TryGetProperty("lines", out var serializedLines))
                {
                    // Pairs of indices into points; an odd count or an index outside points
                    // throws.
                    var edges = JsonSerializer.Deserialize<int[]>(serializedLines) ?? [];
                    if (edges.Length % 2 != 0) throw new InvalidDataException("Draft 선분 오류");
                    geometry = Enumerable.Range(0, edges.Length / 2).Select(i =>
                        (GeometryObject)Line.CreateBound(points[edges[2 * i]], points[edges[2 * i + 1]])).ToArray();
                }
                else
                {
                    var triangles = JsonSerializer.Deserialize<int[]>(item.GetProperty("triangles")) ?? [];
                    // At most 80,000 triangles per item.
                    if (triangles.Length % 3 != 0 || triangles.Length > 3 * 80_000)
                        throw new InvalidDataException("Draft 삼각형 오류");
                    using var builder = new TessellatedShapeBuilder();
                    builder.OpenConnectedFaceSet(false);
                    for (var i = 0; i < triangles.Length; i += 3)
                    {
                        var face = new TessellatedFace([points[triangles[i]], points[triangles[i + 1]],
                            points[triangles[i + 2]]], ElementId.InvalidElementId);
                        // Rejects a triangle Revit reports as lacking enough loops or vertices.
                        if (!builder.DoesFaceHaveEnoughLoopsAndVertices(face))
                            throw new InvalidDataException("Draft에 유효하지 않은 면이 있습니다.");
                        builder.AddFace(face);
                    }
                    builder.CloseConnectedFaceSet();
                    // The target is a mesh, which requires the salvage fallback, so the build
                    // result is mesh geometry and never a solid.
                    builder.Target = TessellatedShapeBuilderTarget.Mesh;
                    builder.Fallback = TessellatedShapeBuilderFallback.Salvage;
                    builder.Build();
                    var result = builder.GetBuildResult();
                    // Any invalid data aborts the whole paste rather than dropping the item.
                    if (result.HasInvalidData) throw new InvalidDataException("Revit에서 Draft 형상을 변환할 수 없습니다.");
                    geometry = result.GetGeometricalObjects().ToArray();
                }
                // An empty lines array, for example, yields no geometry and stops the paste.
                if (geometry.Length == 0) throw new InvalidDataException("Draft 요소에 형상이 없습니다.");
                var shape = DirectShape.CreateElement(document,
                    new ElementId(BuiltInCategory.OST_GenericModel));
                shape.ApplicationId = "GarneviaPilot.Draft";
                // A JSON null name falls back to the default label.
                shape.Name = item.GetProperty("name").GetString() ?? "Draft 요소";
                shape.SetShape(geometry);
            }
            // Commit reports rolled back when RollbackErrors found an error.
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("붙여넣기를 취소했습니다.");
            // Counts every item, inserts and walls included.
            job.Completion.TrySetResult(items.GetArrayLength());
        }
        catch (Exception e) { job.Completion.TrySetException(e); }
    }
    private sealed class RollbackErrors : IFailuresPreprocessor
    {
        /// <summary>
        /// Warnings alone let the commit go ahead; any error or worse rolls it back.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a) =>
            a.GetFailureMessages().Any(f => f.GetSeverity() >= FailureSeverity.Error)
                ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
    }
}
