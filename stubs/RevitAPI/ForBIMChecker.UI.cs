// Stand-in of the Revit API (Revit is not on this machine): ribbon, pane, selection and theme
// members the law-check add-in (004) calls, and the AdWindows ribbon list (Autodesk.Windows),
// written from its callers. They keep their data with the host (UIHost).
namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public XYZ Multiply(double value) => this * value;
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;

    public enum ContextualHelpType { Url, ChmFile, ContextId }
    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType type, string path) { HelpType = type; HelpPath = path; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }
    public partial class PushButtonData
    {
        public string LongDescription { get; set; }
        internal ContextualHelp Help;
        public void SetContextualHelp(ContextualHelp help) => Help = help;
    }
    public partial class RibbonPanel
    {
        internal int Separators;
        public void AddSeparator() => Separators++;
        public IList<RibbonItem> GetItems() => Items.Select(b => (RibbonItem)new PushButton(b.Name)).ToList();
    }
    public partial class UIApplication
    {
        public void CreateRibbonTab(string tabName) => UIHost.Current.Controlled.CreateRibbonTab(tabName);
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => UIHost.Current.Controlled.CreateRibbonPanel(tabName, panelName);
        public List<RibbonPanel> GetRibbonPanels(string tabName) => UIHost.Current.Controlled.GetRibbonPanels(tabName);
    }


    /// <summary>An open view of a document; the stand-in has one per document, its active view.</summary>
    public class UIView
    {
        readonly Document _doc;
        internal UIView(Document doc) { _doc = doc; }
        public ElementId ViewId => _doc.ActiveView?.Id ?? ElementId.InvalidElementId;
        /// <summary>The stand-in draws nothing; the requested corners are kept for the caller to read back.</summary>
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { LastZoom = (viewCorner1, viewCorner2); }
        internal (XYZ, XYZ)? LastZoom { get; private set; }
    }
    public partial class UIDocument
    {
        public IList<UIView> GetOpenUIViews() => Document.ActiveView == null ? new List<UIView>() : new List<UIView> { new(Document) };
    }

    public enum UITheme { Light, Dark }
    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }
}

namespace Autodesk.Revit.UI.Selection
{
    using Autodesk.Revit.DB;
    public partial class Selection
    {
        /// <summary>References select their host element; a link reference selects the link instance.</summary>
        public void SetReferences(IList<Reference> references) => SetElementIds(references.Select(r => r.ElementId).ToList());
        public IList<Reference> GetReferences() => GetElementIds().Select(id => new Reference(_doc.GetElement(id))).ToList();
    }
}

namespace Autodesk.Windows
{
    /// <summary>The ribbon as the host holds it: its tabs by name.</summary>
    public static class ComponentManager
    {
        public static RibbonControl Ribbon => new();
    }
    public class RibbonControl
    {
        public IList<RibbonTab> Tabs => (Autodesk.Revit.UI.UIHost.Current?.Tabs ?? new HashSet<string>()).Select(t => new RibbonTab(t)).ToList();
    }
    public class RibbonTab
    {
        internal RibbonTab(string name) { Id = name; Title = name; }
        public string Id { get; }
        public string Title { get; }
    }
}
