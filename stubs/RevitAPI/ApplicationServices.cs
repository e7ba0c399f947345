// Stand-in of the Revit API (Revit is not on this machine): the application, creation calls,
// events, exceptions and attributes, written from what the add-ins call.
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The session: open documents, the active one and the application events.</summary>
    public partial class Application
    {
        readonly List<Document> _documents = new();
        internal Document Active;
        internal readonly Dictionary<Document, ElementId> ActiveViews = new();
        public Application(string versionNumber = "2025") { VersionNumber = versionNumber; }
        public string VersionNumber { get; }
        /// <summary>
        /// A fixed label built from the version number; Revit returns its own product name here.
        /// </summary>
        public string VersionName => "Revit stand-in " + VersionNumber;
        public DocumentSet Documents => new(_documents);
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        internal void OnFailuresProcessing(FailuresProcessingEventArgs e) => FailuresProcessing?.Invoke(this, e);
        internal void OnDocumentChanged(DocumentChangedEventArgs e) => DocumentChanged?.Invoke(this, e);
        /// <summary>Raised by the host once every add-in has started.</summary>
        public void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());

        /// <summary>A new project: the template's model file, or the stand-in's own start content.</summary>
        public Document NewProjectDocument(UnitSystem unitSystem) => Opened(new Document(this, null, StartModel()), false);
        public Document NewProjectDocument(string templateFileName)
        {
            var model = Document.ReadModel(templateFileName);
            foreach (var e in (model["elements"] as JArray ?? new JArray()).OfType<JObject>()) e.Remove("unique_id");
            model.Remove("title");
            return Opened(new Document(this, null, model), false);
        }
        /// <summary>Opens a model file (the stand-in's JSON model, whatever its extension); a file already open is returned as it is.</summary>
        public Document OpenDocumentFile(string fileName)
        {
            var path = Path.GetFullPath(fileName);
            var open = _documents.FirstOrDefault(d => string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase));
            if (open != null) return open;
            if (!File.Exists(path)) throw new Exceptions.FileNotFoundException("The file does not exist: " + path);
            return Opened(new Document(this, path, Document.ReadModel(path)), true);
        }
        /// <summary>
        /// Both NewProjectDocument overloads pass false, so a new project raises no event in this
        /// stub. Revit raises its DocumentCreated event for one, and this stub does not define that
        /// event.
        /// </summary>
        Document Opened(Document d, bool raise)
        {
            _documents.Add(d);
            if (raise) DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(d));
            return d;
        }
        internal void Close(Document d)
        {
            if (!_documents.Contains(d)) return;
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(d));
            _documents.Remove(d);
            ActiveViews.Remove(d);
            if (Active == d) Active = _documents.LastOrDefault();
            DocumentClosed?.Invoke(this, new DocumentClosedEventArgs());
        }
        internal View ActiveViewOf(Document d)
        {
            // The stub picks the active view itself. It takes the view last recorded for the
            // document, else the non-template plan on the lowest level, else the first
            // non-template view. In Revit this is the view the user has active.
            if (ActiveViews.TryGetValue(d, out var id) && d.GetElement(id) is View v) return v;
            var first = d.Elements.OfType<ViewPlan>().Where(p => !p.IsTemplate).OrderBy(p => p.GenLevel?.ProjectElevation ?? 0).FirstOrDefault() as View ?? d.Elements.OfType<View>().FirstOrDefault(x => !x.IsTemplate);
            if (first != null) ActiveViews[d] = first.Id;
            return first;
        }

        /// <summary>What a new project holds: two phases, plan and 3D view types, one level with its plan, a wall, floor, door and window type.</summary>
        static JObject StartModel() => JObject.Parse("""
        { "elements": [
          { "id": 1, "class": "Phase", "name": "Existing" },
          { "id": 2, "class": "Phase", "name": "New Construction" },
          { "id": 3, "class": "ViewFamilyType", "name": "Floor Plan", "view_family": "FloorPlan" },
          { "id": 4, "class": "ViewFamilyType", "name": "3D View", "view_family": "ThreeDimensional" },
          { "id": 5, "class": "Level", "category": "OST_Levels", "name": "Level 1", "elevation": 0 },
          { "id": 6, "class": "ViewPlan", "category": "OST_Views", "name": "Level 1", "view_type": "FloorPlan", "level": 5, "type": 3, "phase": 2 },
          { "id": 7, "class": "WallType", "category": "OST_Walls", "name": "Generic - 200mm", "family_name": "Basic Wall", "kind": "Basic", "width": 0.656168 },
          { "id": 8, "class": "FloorType", "category": "OST_Floors", "name": "Generic 150mm", "family_name": "Floor", "width": 0.492126 },
          { "id": 9, "class": "Family", "name": "Single-Flush", "placement": "OneLevelBasedHosted" },
          { "id": 10, "class": "FamilySymbol", "category": "OST_Doors", "name": "0915 x 2134mm", "family": 9, "parameters": { "DOOR_WIDTH": 3.0, "DOOR_HEIGHT": 7.0 } },
          { "id": 11, "class": "Family", "name": "Fixed", "placement": "OneLevelBasedHosted" },
          { "id": 12, "class": "FamilySymbol", "category": "OST_Windows", "name": "0915 x 1220mm", "family": 11, "sill_height": 3.0, "parameters": { "WINDOW_WIDTH": 3.0, "WINDOW_HEIGHT": 4.0 } }
        ] }
        """);
    }

    /// <summary>The application as an add-in sees it while starting: the same events.</summary>
    public class ControlledApplication
    {
        readonly Application _app;
        internal ControlledApplication(Application app) { _app = app; }
        public string VersionNumber => _app.VersionNumber;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing { add => _app.FailuresProcessing += value; remove => _app.FailuresProcessing -= value; }
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add => _app.DocumentChanged += value; remove => _app.DocumentChanged -= value; }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => _app.DocumentOpened += value; remove => _app.DocumentOpened -= value; }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add => _app.DocumentClosing += value; remove => _app.DocumentClosing -= value; }
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed { add => _app.DocumentClosed += value; remove => _app.DocumentClosed -= value; }
        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized { add => _app.ApplicationInitialized += value; remove => _app.ApplicationInitialized -= value; }
        internal static ControlledApplication Of(Application app) => new(app);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB.Structure;

    /// <summary>Creation calls: each adds an element with the data it is given.</summary>
    public partial class Document
    {
        readonly DB.Document _doc;
        internal Document(DB.Document doc) { _doc = doc; }
        ElementId LastPhase => _doc.Phases.Last().Id;

        /// <summary>A room at the point; it takes the closed region of the level's plan topology that holds the point, else it stays unenclosed.</summary>
        public Room NewRoom(Level level, UV point)
        {
            var room = _doc.Add<Room>(new JObject { ["category"] = "OST_Rooms", ["level"] = level.Id.Value, ["phase_created"] = LastPhase.Value, ["point"] = new JArray(point.U, point.V, level.ProjectElevation) });
            var at = new XYZ(point.U, point.V, level.ProjectElevation + 1);
            var circuit = _doc.get_PlanTopology(level).Circuits.FirstOrDefault(c => CurveLoop.Contains(Segments(c.Boundary).First(), at));
            if (circuit != null) room.Data["boundary"] = circuit.Boundary.DeepClone();
            Check(room);
            return room;
        }
        public Room NewRoom(Phase phase) => _doc.Add<Room>(new JObject { ["category"] = "OST_Rooms", ["phase_created"] = phase.Id.Value });
        public Room NewRoom(Room room, PlanCircuit circuit)
        {
            _doc.Edit();
            var outer = Segments(circuit.Boundary).First().ToList();
            var pts = outer.Select(c => c.GetEndPoint(0)).ToList();
            var inside = new XYZ(pts.Average(p => p.X), pts.Average(p => p.Y), pts[0].Z);
            var level = _doc.Elements.OfType<Level>().OrderBy(l => Math.Abs(l.ProjectElevation - inside.Z)).First();
            room.Data["level"] = level.Id.Value;
            room.Data["point"] = new JArray(inside.X, inside.Y, level.ProjectElevation);
            room.Data["boundary"] = circuit.Boundary.DeepClone();
            Check(room);
            return room;
        }
        static IEnumerable<IEnumerable<Curve>> Segments(JToken boundary) =>
            ((JArray)boundary).Select(l => ((JArray)l).Select(s => Curve.FromJson(s is JObject o ? o["curve"] : s)));
        /// <summary>Posts the room warnings: no enclosing region, or another room of the phase in the same region.</summary>
        void Check(Room room)
        {
            if (room.Area <= 0)
            { _doc.Pending.Add(new FailureMessage(BuiltInFailures.RoomFailures.RoomNotEnclosed, FailureSeverity.Warning, "Room is not in a properly enclosed region", new[] { room.Id })); return; }
            var p = ((LocationPoint)room.Location).Point;
            var other = _doc.Elements.OfType<Room>().FirstOrDefault(r => r != room && r.LevelId == room.LevelId && r.CreatedPhaseId == room.CreatedPhaseId && r.IsPointInRoom(new XYZ(p.X, p.Y, p.Z + 1)));
            if (other != null)
                _doc.Pending.Add(new FailureMessage(BuiltInFailures.RoomFailures.RoomsInSameRegion, FailureSeverity.Warning, "Multiple Rooms are in the same enclosed region", new[] { room.Id, other.Id }));
        }

        /// <summary>A door or window in its host at the point; its sill comes from the type's "sill_height".</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (!symbol.IsActive) throw new Exceptions.InvalidOperationException("The symbol is not active");
            // The structuralType argument is ignored, so every instance made here is
            // non-structural. In Revit the argument sets the instance's structural usage.
            return _doc.Add<FamilyInstance>(new JObject
            {
                ["category"] = (string)symbol.Data["category"], ["name"] = symbol.Name, ["type"] = symbol.Id.Value, ["host"] = host?.Id.Value,
                ["level"] = level?.Id.Value, ["point"] = location.ToJson(), ["phase_created"] = LastPhase.Value,
                ["parameters"] = new JObject { [BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM.ToString()] = (double?)symbol.Data["sill_height"] ?? 0.0 }
            });
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        public double UnboundedHeight => Area > 0 ? (double?)Data["height"] ?? 10 : 0;
        /// <summary>Inside the outer loop, outside the holes, between the level and the room's height.</summary>
        public bool IsPointInRoom(XYZ point)
        {
            if (Area <= 0) return false;
            var z = Level?.ProjectElevation ?? 0;
            if (point.Z < z - 1e-9 || point.Z > z + UnboundedHeight + 1e-9) return false;
            var loops = Loops();
            return CurveLoop.Contains(loops[0].Select(s => s.GetCurve()), point) && !loops.Skip(1).Any(h => CurveLoop.Contains(h.Select(s => s.GetCurve()), point));
        }
        public void Unplace() { Doc.Edit(); Data.Remove("point"); Data.Remove("boundary"); }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.DB.Events
{
    public enum UndoOperation { TransactionCommitted, TransactionUndone, TransactionRedone, TransactionRolledBack, TransactionGroupRolledBack, OperationUndefined }

    public class DocumentChangedEventArgs : EventArgs
    {
        readonly Document _doc; readonly List<string> _names; readonly List<ElementId> _added, _modified, _deleted;
        internal DocumentChangedEventArgs(Document doc, List<string> names, UndoOperation operation, List<ElementId> added, List<ElementId> modified, List<ElementId> deleted)
        { _doc = doc; _names = names; Operation = operation; _added = added; _modified = modified; _deleted = deleted; }
        public UndoOperation Operation { get; }
        public Document GetDocument() => _doc;
        public IList<string> GetTransactionNames() => _names.ToList();
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
    }
    public class DocumentOpenedEventArgs : EventArgs
    {
        internal DocumentOpenedEventArgs(Document d) { Document = d; }
        public Document Document { get; }
    }
    public class DocumentClosingEventArgs : EventArgs
    {
        internal DocumentClosingEventArgs(Document d) { Document = d; }
        public Document Document { get; }
    }
    /// <summary>
    /// Empty in this stub. Revit's arguments for this event carry the closed document's id and the
    /// status of the close.
    /// </summary>
    public class DocumentClosedEventArgs : EventArgs { }
    public class ApplicationInitializedEventArgs : EventArgs { }
    public class FailuresProcessingEventArgs : EventArgs
    {
        readonly FailuresAccessor _accessor;
        internal FailuresProcessingEventArgs(FailuresAccessor a) { _accessor = a; }
        internal FailureProcessingResult Result = FailureProcessingResult.Continue;
        public FailuresAccessor GetFailuresAccessor() => _accessor;
        public void SetProcessingResult(FailureProcessingResult result) => Result = result;
        public FailureProcessingResult GetProcessingResult() => Result;
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>
    /// These exceptions derive from the matching System exceptions, so a catch of
    /// System.ArgumentException or System.InvalidOperationException also takes them. In Revit they
    /// derive from the API's own ApplicationException, and such a catch misses them.
    /// </summary>
    public class ArgumentException : System.ArgumentException { public ArgumentException(string message) : base(message) { } }
    public class InvalidOperationException : System.InvalidOperationException { public InvalidOperationException(string message) : base(message) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException(string message) : base(message) { } }
    public class FileNotFoundException : System.IO.FileNotFoundException { public FileNotFoundException(string message) : base(message) { } }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

// Namespaces 002 imports without using a type from them.
namespace Autodesk.Revit.DB.Analysis { internal static class Namespace { } }
namespace Autodesk.Revit.DB.Electrical { internal static class Namespace { } }
namespace Autodesk.Revit.DB.IFC { internal static class Namespace { } }
namespace Autodesk.Revit.DB.Mechanical { internal static class Namespace { } }
namespace Autodesk.Revit.DB.Plumbing { internal static class Namespace { } }
