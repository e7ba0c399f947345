// Stand-in of the Revit API (Revit is not on this machine): the UI side an add-in talks to,
// written from what the add-ins call. Members Revit types as WPF objects are plain object.
// UIHost is the stand-in's own link to the host program (stubs/RevitHost), which drives it.
using System.Collections.Concurrent;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.DB
{
    public class ElementSet : IEnumerable<Element>
    {
        readonly List<Element> _items = new();
        public void Insert(Element e) => _items.Add(e);
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }
    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
        public View View => Application.ActiveUIDocument?.ActiveView;
    }

    /// <summary>What the host does for Revit: the session, idle ticks, raised events, posted commands, ribbon and panes.</summary>
    internal sealed class UIHost
    {
        internal static UIHost Current;
        internal readonly Application App;
        internal readonly UIApplication UI;
        internal readonly UIControlledApplication Controlled;
        internal readonly List<(string tab, RibbonPanel panel)> Panels = new();
        internal readonly HashSet<string> Tabs = new();
        internal readonly Dictionary<Guid, (string title, bool shown)> Panes = new();
        internal readonly ConcurrentQueue<ExternalEvent> Raised = new();
        internal readonly ConcurrentQueue<PostableCommand> Posted = new();
        internal readonly Dictionary<Document, List<ElementId>> Selections = new();
        internal event EventHandler<IdlingEventArgs> Idling;
        internal event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
        internal UIHost(Application app)
        {
            App = app; UI = new UIApplication(app); Controlled = new UIControlledApplication(this);
            Current = this;
        }
        internal void OnDialog(DialogBoxShowingEventArgs e) => DialogBoxShowing?.Invoke(UI, e);
        /// <summary>One idle moment: Idling, then the raised external events, then posted commands.</summary>
        internal void Tick()
        {
            Idling?.Invoke(UI, new IdlingEventArgs());
            var count = Raised.Count;
            for (var i = 0; i < count && Raised.TryDequeue(out var e); i++) e.Run(UI);
            // Only Undo has an effect here: a posted Redo is taken off the queue and dropped,
            // while in Revit posting Redo redoes the last undone step.
            while (Posted.TryDequeue(out var c))
                if (c == PostableCommand.Undo) App.Active?.Undo();
        }
        /// <summary>A ribbon click: runs the named button's command.</summary>
        internal Result Click(string buttonName, out string message)
        {
            message = "";
            var button = Panels.SelectMany(p => p.panel.Items).FirstOrDefault(b => b.Name == buttonName || b.Text.Replace("\n", " ") == buttonName)
                ?? throw new ArgumentException("No ribbon button named " + buttonName);
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.Location, Path.GetFullPath(button.AssemblyName), StringComparison.OrdinalIgnoreCase))
                ?? System.Reflection.Assembly.LoadFrom(button.AssemblyName);
            var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(button.ClassName, true));
            return command.Execute(new ExternalCommandData(UI), ref message, new ElementSet());
        }
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>Raise queues the handler for the host's next idle tick.</summary>
    public class ExternalEvent : IDisposable
    {
        readonly IExternalEventHandler _handler;
        volatile bool _pending, _disposed;
        ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler ?? throw new ArgumentNullException(nameof(handler)));
        public bool IsPending => _pending;
        public ExternalEventRequest Raise()
        {
            if (_disposed || UIHost.Current == null) return ExternalEventRequest.Denied;
            lock (this) { if (_pending) return ExternalEventRequest.Pending; _pending = true; }
            UIHost.Current.Raised.Enqueue(this);
            return ExternalEventRequest.Accepted;
        }
        internal void Run(UIApplication app)
        {
            _pending = false;
            if (_disposed) return;
            try { _handler.Execute(app); }
            catch (Exception e) { Console.Error.WriteLine($"[host] external event {_handler.GetName()} failed: {e.Message}"); }
        }
        public void Dispose() => _disposed = true;
    }

    public enum PostableCommand { Undo, Redo }
    public class RevitCommandId
    {
        RevitCommandId(PostableCommand c) { Command = c; }
        internal PostableCommand Command { get; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new(command);
    }

    public partial class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument => Application.Active == null ? null : new UIDocument(Application.Active);
        /// <summary>
        /// Always zero in this stub, unlike Revit, where this is the handle of Revit's main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public event EventHandler<IdlingEventArgs> Idling { add => UIHost.Current.Idling += value; remove => UIHost.Current.Idling -= value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => UIHost.Current.DialogBoxShowing += value; remove => UIHost.Current.DialogBoxShowing -= value; }
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            var d = Application.OpenDocumentFile(fileName);
            Application.Active = d;
            return new UIDocument(d);
        }
        /// <summary>The command runs when the current external event or command has returned.</summary>
        public void PostCommand(RevitCommandId commandId) => UIHost.Current.Posted.Enqueue(commandId.Command);
        public DockablePane GetDockablePane(DockablePaneId id) =>
            UIHost.Current.Panes.ContainsKey(id.Guid) ? new DockablePane(id) : throw new Exceptions.InvalidOperationException("The pane is not registered");
    }

    public partial class UIControlledApplication
    {
        readonly UIHost _host;
        internal UIControlledApplication(UIHost host) { _host = host; ControlledApplication = ControlledApplication.Of(host.App); }
        public ControlledApplication ControlledApplication { get; }
        public event EventHandler<IdlingEventArgs> Idling { add => _host.Idling += value; remove => _host.Idling -= value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => _host.DialogBoxShowing += value; remove => _host.DialogBoxShowing -= value; }
        public void CreateRibbonTab(string tabName)
        {
            if (!_host.Tabs.Add(tabName)) throw new Exceptions.ArgumentException("A tab named " + tabName + " already exists");
        }
        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel("Add-Ins", panelName);
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (_host.Panels.Any(p => p.tab == tabName && p.panel.Name == panelName)) throw new Exceptions.ArgumentException("A panel named " + panelName + " already exists");
            var panel = new RibbonPanel(panelName);
            _host.Panels.Add((tabName, panel));
            return panel;
        }
        public List<RibbonPanel> GetRibbonPanels(string tabName) => _host.Panels.Where(p => p.tab == tabName).Select(p => p.panel).ToList();
        public List<RibbonPanel> GetRibbonPanels() => GetRibbonPanels("Add-Ins");
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            _host.Panes[id.Guid] = (title, data.VisibleByDefault);
        }
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public View ActiveView
        {
            get => Document.ActiveView;
            set => Document.App.ActiveViews[Document] = value.Id;
        }
        public Selection.Selection Selection => new(Document);
        /// <summary>
        /// This stub does nothing for either overload, unlike Revit, which brings the given
        /// elements into view.
        /// </summary>
        public void ShowElements(ICollection<ElementId> ids) { }
        public void ShowElements(ElementId id) { }
        /// <summary>
        /// An empty body in this stub, unlike Revit, which redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    public class TaskDialog
    {
        /// <summary>The host has no window: the dialog is announced to DialogBoxShowing handlers and written to the console.</summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            UIHost.Current?.OnDialog(new TaskDialogShowingEventArgs("TaskDialog_" + title, mainInstruction));
            Console.Error.WriteLine($"[TaskDialog] {title}: {mainInstruction}");
            // This stub shows no window and always returns Close. In Revit the call shows a modal
            // dialog and returns the button the user chose.
            return TaskDialogResult.Close;
        }
    }
    public enum TaskDialogResult { None, Ok, Cancel, Retry, Yes, No, Close }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }
    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }
    public partial class DockablePaneProviderData
    {
        public object FrameworkElement { get; set; }
        public bool VisibleByDefault { get; set; } = true;
    }
    public class DockablePane
    {
        readonly DockablePaneId _id;
        internal DockablePane(DockablePaneId id) { _id = id; }
        public static bool PaneIsRegistered(DockablePaneId id) => UIHost.Current?.Panes.ContainsKey(id.Guid) == true;
        public static bool PaneExists(DockablePaneId id) => PaneIsRegistered(id);
        public bool IsShown() => UIHost.Current.Panes[_id.Guid].shown;
        public void Show() => UIHost.Current.Panes[_id.Guid] = (UIHost.Current.Panes[_id.Guid].title, true);
        public void Hide() => UIHost.Current.Panes[_id.Guid] = (UIHost.Current.Panes[_id.Guid].title, false);
    }

    // ---- ribbon: the host runs a button's command when its name is typed
    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
    }
    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }
    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }
    public class RibbonItem
    {
        internal RibbonItem(string name) { Name = name; }
        public string Name { get; }
        public bool Enabled { get; set; } = true;
        public string ToolTip { get; set; }
    }
    public class PushButton : RibbonItem { internal PushButton(string name) : base(name) { } }
    public partial class RibbonPanel
    {
        internal readonly List<PushButtonData> Items = new();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public RibbonItem AddItem(RibbonItemData data)
        {
            // Only PushButtonData is kept, so a button added any other way can never be clicked
            // through the host. Revit adds every kind of ribbon item.
            if (data is PushButtonData b) Items.Add(b);
            return new PushButton(data.Name);
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        readonly Document _doc;
        internal Selection(Document doc) { _doc = doc; }
        public ICollection<ElementId> GetElementIds() => (UIHost.Current?.Selections.GetValueOrDefault(_doc) ?? new List<ElementId>()).Where(i => _doc.GetElement(i) != null).ToList();
        public void SetElementIds(ICollection<ElementId> ids) { if (UIHost.Current != null) UIHost.Current.Selections[_doc] = ids.ToList(); }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
    public class DialogBoxShowingEventArgs : EventArgs
    {
        internal DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        public string DialogId { get; }
        /// <summary>
        /// This stub ignores the result code, dismisses nothing and always returns true. In Revit
        /// the call dismisses the dialog with the given result.
        /// </summary>
        public bool OverrideResult(int resultCode) => true;
    }
    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        internal TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }
    public class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
    {
        internal MessageBoxShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }
}
