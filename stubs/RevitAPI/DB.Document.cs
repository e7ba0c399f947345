// Stand-in of the Revit API (Revit is not on this machine): the document, its elements and
// parameters, the collector and transactions, written from what the add-ins call.
// A document keeps every element as a JSON record (the stand-in's model file format, see
// README "Stand-ins"); transactions snapshot those records so a rollback restores them.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB;

public partial class Document : IDisposable
{
    readonly SortedDictionary<long, Element> _elements = new();
    long _nextId = 1;
    internal readonly Application App;
    internal int OpenTransactions;
    internal readonly List<FailureMessage> Pending = new();
    internal readonly List<(string name, State before)> UndoStack = new();
    internal List<FailureMessage> Warnings = new();
    string _title;

    internal Document(Application app, string path, JObject model)
    {
        App = app;
        PathName = path ?? "";
        _title = (string)model["title"];
        IsReadOnly = (bool?)model["read_only"] ?? false;
        foreach (var record in (model["elements"] as JArray ?? new JArray()).OfType<JObject>()) Load((JObject)record.DeepClone());
        if (!_elements.Values.Any(e => e is ProjectInfo)) Load(new JObject { ["class"] = "ProjectInfo", ["category"] = "OST_ProjectInformation", ["name"] = "Project Information" });
        if (!_elements.Values.Any(e => e is Phase)) Load(new JObject { ["class"] = "Phase", ["category"] = "OST_Phases", ["name"] = "New Construction" });
        foreach (var w in (model["warnings"] as JArray ?? new JArray()).OfType<JObject>())
            Warnings.Add(new FailureMessage(FailureDefinitionId.Named((string)w["failure"] ?? "Warning"), FailureSeverity.Warning, (string)w["description"] ?? "", (w["element_ids"] as JArray ?? new JArray()).Select(x => new ElementId((long)x))));
        IsModified = false;
    }

    Element Load(JObject record)
    {
        var type = Element.ClassType((string)record["class"]);
        var e = (Element)Activator.CreateInstance(type, true);
        if (record["id"] == null) record["id"] = _nextId;
        // A hand-written record without a unique id gets one derived from its id, so it stays the same each time the file opens.
        record["unique_id"] ??= new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("element:" + (long)record["id"]))) + "-" + ((long)record["id"]).ToString("x8");
        _nextId = Math.Max(_nextId, (long)record["id"] + 1);
        e.Doc = this; e.Data = record;
        _elements[e.Id.Value] = e;
        e.Init();
        return e;
    }

    /// <summary>Adds a new element inside an open transaction; the record holds its data in the model file's format.</summary>
    internal T Add<T>(JObject record) where T : Element
    {
        Edit();
        record["class"] ??= typeof(T).Name;
        record.Remove("id");
        record["unique_id"] = Guid.NewGuid() + "-" + _nextId.ToString("x8");
        return (T)Load(record);
    }

    /// <summary>Every change needs an open transaction, as in the host.</summary>
    internal void Edit()
    {
        if (OpenTransactions == 0) throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        IsModified = true;
    }

    /// <summary>
    /// An unsaved document without a stored title is named "Project" here, while Revit numbers new
    /// projects (Project1, Project2 and so on).
    /// </summary>
    public string Title => _title ?? (PathName.Length > 0 ? Path.GetFileNameWithoutExtension(PathName) : "Project");
    public string PathName { get; private set; }
    public bool IsModified { get; internal set; }
    public bool IsReadOnly { get; }
    /// <summary>
    /// These four are fixed to false, because the stub has no linked, family, cloud or workshared
    /// documents. Revit reports each one from the document itself.
    /// </summary>
    public bool IsLinked => false;
    public bool IsFamilyDocument => false;
    public bool IsModelInCloud => false;
    public bool IsWorkshared => false;
    /// <summary>True while a transaction (not only a group) is open.</summary>
    public bool IsModifiable => OpenTransactions > 0;
    public Family OwnerFamily => null;
    public ProjectInfo ProjectInformation => _elements.Values.OfType<ProjectInfo>().First();
    public PhaseArray Phases => new(_elements.Values.OfType<Phase>().OrderBy(p => (int?)p.Data["sequence"] ?? 0).ThenBy(p => p.Id.Value));
    public View ActiveView => App.ActiveViewOf(this);
    public Creation.Document Create => new(this);
    internal IEnumerable<Element> Elements => _elements.Values;

    public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
    public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
    /// <summary>
    /// The body is empty because the stub keeps no derived geometry to bring up to date. Revit
    /// recomputes the model here.
    /// </summary>
    public void Regenerate() { }
    public IList<FailureMessage> GetWarnings() => Warnings.Where(w => w.GetFailingElements().All(id => GetElement(id) != null)).ToList();

    public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });
    /// <summary>Deletes the elements and everything that hangs on them (hosted, on a deleted level, of a deleted type, owned by a deleted view).</summary>
    public ICollection<ElementId> Delete(ICollection<ElementId> ids)
    {
        Edit();
        var gone = new HashSet<long>(ids.Where(i => _elements.ContainsKey(i.Value)).Select(i => i.Value));
        if (gone.Count != ids.Count) throw new Exceptions.ArgumentException("An element to delete does not exist");
        for (var grew = true; grew;)
        {
            grew = false;
            foreach (var e in _elements.Values.Where(e => !gone.Contains(e.Id.Value)))
                if (new[] { "host", "level", "type", "owner_view" }.Any(k => e.Data[k]?.Type == JTokenType.Integer && gone.Contains((long)e.Data[k])) && !(e is Level))
                { gone.Add(e.Id.Value); grew = true; }
        }
        foreach (var id in gone) _elements.Remove(id);
        return gone.Select(i => new ElementId(i)).ToList();
    }

    // ---- snapshots for transactions, groups, sub-transactions and undo ----
    internal sealed class State
    {
        public Dictionary<long, (Element element, JObject data)> Elements;
        public long NextId; public List<FailureMessage> Warnings; public bool Modified; public int Undo;
    }
    internal State Snapshot() => new()
    {
        Elements = _elements.ToDictionary(p => p.Key, p => (p.Value, (JObject)p.Value.Data.DeepClone())),
        NextId = _nextId, Warnings = Warnings.ToList(), Modified = IsModified, Undo = UndoStack.Count
    };
    internal void Restore(State s)
    {
        _elements.Clear();
        foreach (var (id, (element, data)) in s.Elements) { element.Data = (JObject)data.DeepClone(); _elements[id] = element; }
        _nextId = s.NextId; Warnings = s.Warnings.ToList(); IsModified = s.Modified;
        if (UndoStack.Count > s.Undo) UndoStack.RemoveRange(s.Undo, UndoStack.Count - s.Undo);
    }
    /// <summary>Added, modified and deleted ids between a snapshot and now.</summary>
    internal (List<ElementId> added, List<ElementId> modified, List<ElementId> deleted) Diff(State s) => (
        _elements.Keys.Where(k => !s.Elements.ContainsKey(k)).Select(k => new ElementId(k)).ToList(),
        _elements.Where(p => s.Elements.TryGetValue(p.Key, out var o) && !JToken.DeepEquals(o.data, p.Value.Data)).Select(p => new ElementId(p.Key)).ToList(),
        s.Elements.Keys.Where(k => !_elements.ContainsKey(k)).Select(k => new ElementId(k)).ToList());

    /// <summary>Undoes the last committed transaction or group (the host's Undo command).</summary>
    internal bool Undo()
    {
        if (UndoStack.Count == 0 || OpenTransactions > 0) return false;
        var (name, before) = UndoStack[^1];
        var now = Snapshot();
        Restore(before);
        IsModified = true;
        var (added, modified, deleted) = Diff(now);
        App.OnDocumentChanged(new DocumentChangedEventArgs(this, new List<string> { name }, UndoOperation.TransactionUndone, added, modified, deleted));
        return true;
    }

    // ---- files: the stand-in's model is a JSON file ----
    internal JObject ToJson() => new()
    {
        ["title"] = _title,
        ["elements"] = new JArray(_elements.Values.Select(e => e.Data.DeepClone())),
        ["warnings"] = new JArray(Warnings.Select(w => new JObject { ["failure"] = w.GetFailureDefinitionId().Name, ["description"] = w.GetDescriptionText(), ["element_ids"] = new JArray(w.GetFailingElements().Select(i => i.Value)) }))
    };
    internal static JObject ReadModel(string path)
    {
        using var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.None };
        return JObject.Load(reader);
    }
    public void Save()
    {
        if (PathName.Length == 0) throw new Exceptions.InvalidOperationException("The document has never been saved");
        if (IsModifiable) throw new Exceptions.InvalidOperationException("Save is not allowed while a transaction is open");
        // Writes the stub's JSON model, not an RVT file, whatever extension the path has.
        File.WriteAllText(PathName, ToJson().ToString());
        IsModified = false;
    }
    public void SaveAs(string path, SaveAsOptions options)
    {
        if (File.Exists(path) && options?.OverwriteExistingFile != true) throw new Exceptions.InvalidOperationException("The file already exists");
        PathName = Path.GetFullPath(path); _title = null;
        Save();
    }
    public bool Close(bool saveModified)
    {
        if (saveModified && IsModified) Save();
        // Revit refuses to close the active document through this call and throws. The stub closes
        // it anyway, and Application.Close makes the last open document active.
        App.Close(this);
        return true;
    }
    public void Dispose() => App.Close(this);

    // ---- imports and exports that need file formats the stand-in does not read or draw ----
    /// <summary>The stand-in reads no DWG/DXF drawings, so an import or link fails as a refused import does.</summary>
    public bool Import(string file, DWGImportOptions options, View view, out ElementId id) { id = ElementId.InvalidElementId; return false; }
    public bool Link(string file, DWGImportOptions options, View view, out ElementId id) { id = ElementId.InvalidElementId; return false; }
    /// <summary>The stand-in writes no DWG drawings; false tells the caller nothing was written.</summary>
    public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options) => false;
    /// <summary>The stand-in draws no images, so no file is written.</summary>
    public void ExportImage(ImageExportOptions options) { }
    public PlanTopology get_PlanTopology(Level level, Phase phase) => new(this, level, phase);
    public PlanTopology get_PlanTopology(Level level) => new(this, level, null);
}

public class DocumentSet : IEnumerable<Document>
{
    readonly List<Document> _docs;
    internal DocumentSet(IEnumerable<Document> docs) { _docs = docs.ToList(); }
    public int Size => _docs.Count;
    public bool IsEmpty => _docs.Count == 0;
    public IEnumerator<Document> GetEnumerator() => _docs.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class SaveAsOptions
{
    public bool OverwriteExistingFile { get; set; }
}

// ---------------------------------------------------------------- collector and filters
public partial class FilteredElementCollector : IEnumerable<Element>
{
    readonly Document _doc;
    readonly List<Func<Element, bool>> _tests = new();
    public FilteredElementCollector(Document document) { _doc = document; }
    /// <summary>The elements a view shows: those on its level (plans) or with no level, existing in its phase, and the view's own annotations.</summary>
    public FilteredElementCollector(Document document, ElementId viewId) : this(document)
    {
        var view = document.GetElement(viewId) as View ?? throw new Exceptions.ArgumentException("viewId is not a view");
        var level = (view as ViewPlan)?.GenLevel?.Id;
        var phase = document.GetElement(view.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId()) as Phase;
        _tests.Add(e => !(e is ElementType) && !(e is View) && e.Category != null
            && (level == null || e.LevelId == ElementId.InvalidElementId || e.LevelId == level)
            && (!e.ViewSpecific || e.OwnerViewId == viewId)
            && (phase == null || e.GetPhaseStatus(phase.Id) is ElementOnPhaseStatus.New or ElementOnPhaseStatus.Existing or ElementOnPhaseStatus.None));
    }
    FilteredElementCollector Where(Func<Element, bool> test) { _tests.Add(test); return this; }
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
    public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);
    public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
    public IList<Element> ToElements() => this.ToList();
    public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
    public Element FirstElement() => this.FirstOrDefault();
    public int GetElementCount() => this.Count();
    /// <summary>
    /// A collector with no filter lists every element of the document here. Revit throws when a
    /// collector is iterated before any filter has been applied.
    /// </summary>
    public IEnumerator<Element> GetEnumerator() => _doc.Elements.Where(e => _tests.All(t => t(e))).ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class ElementFilter
{
    internal abstract bool Passes(Element e);
}
public class ElementClassFilter : ElementFilter
{
    readonly Type _type;
    public ElementClassFilter(Type type) { _type = type; }
    internal override bool Passes(Element e) => _type.IsInstanceOfType(e);
}
public class ElementCategoryFilter : ElementFilter
{
    readonly BuiltInCategory _category;
    public ElementCategoryFilter(BuiltInCategory category) { _category = category; }
    internal override bool Passes(Element e) => e.Category?.BuiltInCategory == _category;
}
public class ElementLevelFilter : ElementFilter
{
    readonly ElementId _level;
    public ElementLevelFilter(ElementId levelId) { _level = levelId; }
    internal override bool Passes(Element e) => e.LevelId == _level;
}
public class ElementPhaseStatusFilter : ElementFilter
{
    readonly ElementId _phase; readonly ElementOnPhaseStatus[] _statuses;
    public ElementPhaseStatusFilter(ElementId phaseId, ICollection<ElementOnPhaseStatus> statuses) { _phase = phaseId; _statuses = statuses.ToArray(); }
    public ElementPhaseStatusFilter(ElementId phaseId, ElementOnPhaseStatus status) : this(phaseId, new[] { status }) { }
    internal override bool Passes(Element e) => _statuses.Contains(e.GetPhaseStatus(_phase));
}

public enum ElementOnPhaseStatus { None, Past, Existing, Demolished, New, Future }

// ---------------------------------------------------------------- transactions
public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

/// <summary>One change to the model: it snapshots the records on Start, runs failure processing on Commit and restores the snapshot on RollBack.</summary>
public class Transaction : IDisposable
{
    readonly Document _doc;
    Document.State _before;
    TransactionStatus _status = TransactionStatus.Uninitialized;
    FailureHandlingOptions _options = new();
    public Transaction(Document document, string name) { _doc = document; Name = name; }
    public Transaction(Document document) : this(document, "") { }
    public string Name { get; set; }
    public TransactionStatus GetStatus() => _status;
    public bool HasStarted() => _status == TransactionStatus.Started;
    public FailureHandlingOptions GetFailureHandlingOptions() => _options;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;
    public TransactionStatus Start(string name) { Name = name; return Start(); }
    public TransactionStatus Start()
    {
        if (_doc.IsModifiable) throw new Exceptions.InvalidOperationException("A transaction is already open in this document");
        if (_doc.IsReadOnly) throw new Exceptions.InvalidOperationException("The document is read-only");
        if (string.IsNullOrEmpty(Name)) throw new Exceptions.InvalidOperationException("A transaction needs a name");
        _before = _doc.Snapshot();
        _doc.OpenTransactions++;
        _doc.Pending.Clear();
        return _status = TransactionStatus.Started;
    }
    public TransactionStatus Commit()
    {
        if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started");
        var result = FailureProcessor.Run(_doc, _options, Name);
        _doc.OpenTransactions--;
        if (result == FailureProcessingResult.ProceedWithRollBack) { _doc.Restore(_before); return _status = TransactionStatus.RolledBack; }
        var (added, modified, deleted) = _doc.Diff(_before);
        // Committed before the handlers run, so a handler that throws leaves no open transaction behind.
        _status = TransactionStatus.Committed;
        if (added.Count + modified.Count + deleted.Count > 0 || !_before.Modified.Equals(_doc.IsModified))
        {
            _doc.UndoStack.Add((Name, _before));
            _doc.App.OnDocumentChanged(new DocumentChangedEventArgs(_doc, new List<string> { Name }, UndoOperation.TransactionCommitted, added, modified, deleted));
        }
        return _status;
    }
    public TransactionStatus RollBack()
    {
        if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started");
        _doc.OpenTransactions--;
        _doc.Restore(_before);
        _doc.Pending.Clear();
        return _status = TransactionStatus.RolledBack;
    }
    public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
}

/// <summary>A part of an open transaction that can be undone on its own.</summary>
public class SubTransaction : IDisposable
{
    readonly Document _doc;
    Document.State _before;
    TransactionStatus _status = TransactionStatus.Uninitialized;
    public SubTransaction(Document document) { _doc = document; }
    public TransactionStatus GetStatus() => _status;
    public TransactionStatus Start()
    {
        if (!_doc.IsModifiable) throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction");
        _before = _doc.Snapshot();
        return _status = TransactionStatus.Started;
    }
    /// <summary>
    /// Commit accepts any state here and only records Committed. Revit throws when the
    /// sub-transaction has not been started.
    /// </summary>
    public TransactionStatus Commit() => _status = TransactionStatus.Committed;
    public TransactionStatus RollBack()
    {
        if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not been started");
        _doc.Restore(_before);
        return _status = TransactionStatus.RolledBack;
    }
    public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
}

/// <summary>Transactions grouped so they roll back together or merge (Assimilate) into one undo entry.</summary>
public partial class TransactionGroup : IDisposable
{
    readonly Document _doc;
    Document.State _before;
    TransactionStatus _status = TransactionStatus.Uninitialized;
    public TransactionGroup(Document document, string name) { _doc = document; Name = name; }
    public TransactionGroup(Document document) : this(document, "") { }
    public string Name { get; set; }
    public TransactionStatus GetStatus() => _status;
    public bool HasStarted() => _status == TransactionStatus.Started;
    public TransactionStatus Start()
    {
        if (_doc.IsModifiable) throw new Exceptions.InvalidOperationException("A group cannot start inside an open transaction");
        _before = _doc.Snapshot();
        return _status = TransactionStatus.Started;
    }
    public TransactionStatus Commit() { Ensure(); return _status = TransactionStatus.Committed; }
    public TransactionStatus Assimilate()
    {
        Ensure();
        if (_doc.UndoStack.Count > _before.Undo)
        {
            _doc.UndoStack.RemoveRange(_before.Undo, _doc.UndoStack.Count - _before.Undo);
            _doc.UndoStack.Add((Name, _before));
        }
        return _status = TransactionStatus.Committed;
    }
    public TransactionStatus RollBack()
    {
        Ensure();
        _doc.Restore(_before);
        return _status = TransactionStatus.RolledBack;
    }
    void Ensure()
    {
        if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The group has not been started");
        if (_doc.IsModifiable) throw new Exceptions.InvalidOperationException("A transaction inside the group is still open");
    }
    public void Dispose() { if (_status == TransactionStatus.Started && !_doc.IsModifiable) RollBack(); }
}

// ---------------------------------------------------------------- failures
public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

public class GuidEnum
{
    public GuidEnum(Guid guid) { Guid = guid; }
    public Guid Guid { get; }
}

/// <summary>A failure kind; the stand-in derives its Guid from its name.</summary>
public class FailureDefinitionId : GuidEnum
{
    public FailureDefinitionId(Guid guid) : base(guid) { }
    internal string Name { get; private init; }
    internal static FailureDefinitionId Named(string name) =>
        new(new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(name)))) { Name = name };
    public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : b is not null && a.Guid == b.Guid;
    public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    public override bool Equals(object obj) => obj is FailureDefinitionId f && f.Guid == Guid;
    public override int GetHashCode() => Guid.GetHashCode();
}

public static class BuiltInFailures
{
    /// <summary>The room warnings the stand-in posts when rooms are placed.</summary>
    public static class RoomFailures
    {
        public static FailureDefinitionId RoomNotEnclosed { get; } = FailureDefinitionId.Named("RoomNotEnclosed");
        public static FailureDefinitionId RoomNotEnclosedRooms { get; } = FailureDefinitionId.Named("RoomNotEnclosedRooms");
        public static FailureDefinitionId RoomsInSameRegion { get; } = FailureDefinitionId.Named("RoomsInSameRegion");
        public static FailureDefinitionId RoomsInSameRegionRooms { get; } = FailureDefinitionId.Named("RoomsInSameRegionRooms");
    }
}

public class FailureMessage
{
    readonly FailureDefinitionId _id; readonly FailureSeverity _severity; readonly string _text; readonly List<ElementId> _elements;
    internal FailureMessage(FailureDefinitionId id, FailureSeverity severity, string text, IEnumerable<ElementId> elements)
    { _id = id; _severity = severity; _text = text; _elements = elements.ToList(); }
    public string GetDescriptionText() => _text;
    public ICollection<ElementId> GetFailingElements() => _elements.ToList();
    public FailureSeverity GetSeverity() => _severity;
    public FailureDefinitionId GetFailureDefinitionId() => _id;
}

public class FailureMessageAccessor
{
    internal readonly FailureMessage Message;
    internal FailureMessageAccessor(FailureMessage m) { Message = m; }
    public string GetDescriptionText() => Message.GetDescriptionText();
    public ICollection<ElementId> GetFailingElementIds() => Message.GetFailingElements();
    public FailureSeverity GetSeverity() => Message.GetSeverity();
    public FailureDefinitionId GetFailureDefinitionId() => Message.GetFailureDefinitionId();
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public class FailureHandlingOptions
{
    internal IFailuresPreprocessor Preprocessor; internal bool ClearAfterRollback, ForcedModal = true, DelayedMiniWarnings;
    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessor = p; return this; }
    public FailureHandlingOptions SetClearAfterRollback(bool v) { ClearAfterRollback = v; return this; }
    public FailureHandlingOptions SetForcedModalHandling(bool v) { ForcedModal = v; return this; }
    public bool GetForcedModalHandling() => ForcedModal;
    public FailureHandlingOptions SetDelayedMiniWarnings(bool v) { DelayedMiniWarnings = v; return this; }
}

public class FailuresAccessor
{
    readonly Document _doc; internal FailureHandlingOptions Options;
    internal readonly List<FailureMessage> Messages;
    internal readonly HashSet<long> ToDelete = new();
    internal FailuresAccessor(Document doc, FailureHandlingOptions options, List<FailureMessage> messages) { _doc = doc; Options = options; Messages = messages; }
    public Document GetDocument() => _doc;
    public IList<FailureMessageAccessor> GetFailureMessages() => Messages.Select(m => new FailureMessageAccessor(m)).ToList();
    public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => GetFailureMessages().Where(m => m.GetSeverity() == severity).ToList();
    public void DeleteWarning(FailureMessageAccessor m) { if (m.GetSeverity() == FailureSeverity.Warning) Messages.Remove(m.Message); }
    public void DeleteAllWarnings() => Messages.RemoveAll(m => m.GetSeverity() == FailureSeverity.Warning);
    public FailureHandlingOptions GetFailureHandlingOptions() => Options;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => Options = options;
    public bool IsElementsDeletionPermitted(IList<ElementId> ids) => ids.All(i => _doc.GetElement(i) != null);
    public void DeleteElements(IList<ElementId> ids) { foreach (var i in ids) ToDelete.Add(i.Value); }
    /// <summary>
    /// The name is always empty and the status is always Started. Revit gives the name of the
    /// transaction being committed.
    /// </summary>
    public TransactionStatus GetTransactionName(out string name) { name = ""; return TransactionStatus.Started; }
}

/// <summary>Commit-time failure handling: the transaction's preprocessor, then the application's FailuresProcessing event; errors left over roll back, warnings stay on the document.</summary>
static class FailureProcessor
{
    internal static FailureProcessingResult Run(Document doc, FailureHandlingOptions options, string name)
    {
        for (var pass = 0; pass < 3 && doc.Pending.Count > 0; pass++)
        {
            var accessor = new FailuresAccessor(doc, options, doc.Pending.ToList());
            var result = options.Preprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
            if (result == FailureProcessingResult.ProceedWithRollBack) { doc.Pending.Clear(); return result; }
            var args = new FailuresProcessingEventArgs(accessor);
            doc.App.OnFailuresProcessing(args);
            if (args.Result == FailureProcessingResult.ProceedWithRollBack) { doc.Pending.Clear(); return args.Result; }
            doc.Pending.Clear();
            doc.Pending.AddRange(accessor.Messages);
            if (accessor.ToDelete.Count > 0)
            {
                // A room deleted to resolve its warning stays in the project unplaced (002's warning fixture expects this); other elements go.
                foreach (var room in accessor.ToDelete.Select(i => doc.GetElement(new ElementId(i))).OfType<Architecture.Room>().ToList()) room.Unplace();
                var gone = accessor.ToDelete.Where(i => doc.GetElement(new ElementId(i)) is not Architecture.Room).Select(i => new ElementId(i)).ToList();
                if (gone.Count > 0) doc.Delete(gone);
                doc.Pending.RemoveAll(m => m.GetFailingElements().Any(i => accessor.ToDelete.Contains(i.Value)));
                continue;
            }
            break;
        }
        if (doc.Pending.Any(m => m.GetSeverity() >= FailureSeverity.Error)) { doc.Pending.Clear(); return FailureProcessingResult.ProceedWithRollBack; }
        doc.Warnings.AddRange(doc.Pending);
        doc.Pending.Clear();
        return FailureProcessingResult.Continue;
    }
}

public static partial class ElementTransformUtils
{
    /// <summary>Moves points, curves and boxes; a hosted element only moves along its host, and a host takes its hosted elements along.</summary>
    public static ICollection<ElementId> MoveElements(Document document, ICollection<ElementId> ids, XYZ translation)
    {
        document.Edit();
        var moving = ids.Select(document.GetElement).ToList();
        var all = moving.Concat(document.Elements.Where(e => e.Data["host"]?.Type == JTokenType.Integer && ids.Any(i => i.Value == (long)e.Data["host"]))).Distinct().ToList();
        foreach (var e in all)
        {
            var v = translation;
            if (moving.Contains(e) && document.GetElement(new ElementId((long?)e.Data["host"] ?? -1)) is Element host && !ids.Contains(host.Id) && host.Location is LocationCurve hc)
            { var d = (hc.Curve.GetEndPoint(1) - hc.Curve.GetEndPoint(0)).Normalize(); v = d * translation.DotProduct(d); }
            e.Translate(v);
        }
        return ids;
    }
    public static void MoveElement(Document document, ElementId id, XYZ translation) => MoveElements(document, new List<ElementId> { id }, translation);
}
