// Stand-in of the Revit host program (Revit is not on this machine). It does Revit's part for the
// add-ins and no more: reads the .addin manifests named on its command line, loads their
// assemblies, starts each application, opens the model file (or a new project), raises
// ApplicationInitialized, then ticks Idling and runs raised external events until its standard
// input ends. A line typed on standard input that names a ribbon button runs that button's command.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost;

public static class Program
{
    public static int Main(string[] args)
    {
        var manifests = args.Where(a => a.EndsWith(".addin", StringComparison.OrdinalIgnoreCase)).ToList();
        var model = args.FirstOrDefault(a => !a.EndsWith(".addin", StringComparison.OrdinalIgnoreCase));
        if (manifests.Count == 0 && model == null) { Console.Error.WriteLine("usage: RevitHost <add-in.addin>... [model file]"); return 2; }
        var host = new Host();
        host.Start(manifests, model);
        var lines = new System.Collections.Concurrent.BlockingCollection<string>();
        var reader = new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true };
        reader.Start();
        while (!lines.IsCompleted)
        {
            if (lines.TryTake(out var line, 100) && line.Trim().Length > 0) host.Click(line.Trim());
            host.Tick();
        }
        host.Stop();
        return 0;
    }
}

/// <summary>One session: the application, the started add-ins and the idle loop.</summary>
public sealed class Host
{
    readonly Application _app = new();
    readonly UIHost _ui;
    readonly List<(string name, IExternalApplication app)> _started = new();
    readonly List<string> _folders = new();

    public Host()
    {
        _ui = new UIHost(_app);
        // An add-in's own dependencies are found in its folder, as Revit does.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            _folders.Select(f => Path.Combine(f, new AssemblyName(e.Name).Name + ".dll")).Where(File.Exists).Select(Assembly.LoadFrom).FirstOrDefault();
    }

    public Application Application => _app;
    public UIApplication UIApplication => _ui.UI;

    /// <summary>Starts every add-in of the manifests (a failing one is reported and the others go on), opens the model and raises ApplicationInitialized.</summary>
    public void Start(IEnumerable<string> manifests, string model)
    {
        foreach (var manifest in manifests)
            foreach (var addin in XDocument.Load(manifest).Root!.Elements("AddIn"))
            {
                var name = (string)addin.Element("Name") ?? (string)addin.Element("FullClassName");
                try
                {
                    var path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest))!, ((string)addin.Element("Assembly")).Trim()));
                    _folders.Add(Path.GetDirectoryName(path)!);
                    var className = ((string)addin.Element("FullClassName")).Trim();
                    if ((string)addin.Attribute("Type") == "Command")
                    {
                        // A manifest command is listed under External Tools, a button like any other.
                        var panel = _ui.Controlled.GetRibbonPanels("External Tools").FirstOrDefault() ?? _ui.Controlled.CreateRibbonPanel("External Tools", "External Tools");
                        panel.AddItem(new PushButtonData(name, (string)addin.Element("Text") ?? name, path, className));
                        continue;
                    }
                    var app = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(path).GetType(className, true))!;
                    var result = app.OnStartup(_ui.Controlled);
                    if (result != Result.Succeeded) { Console.Error.WriteLine($"[host] {name} did not start: {result}"); continue; }
                    _started.Add((name, app));
                    Console.Error.WriteLine($"[host] started {name}");
                }
                catch (Exception e) { Console.Error.WriteLine($"[host] {name} failed to start: {e.GetBaseException().Message}"); }
            }
        var doc = model != null ? _app.OpenDocumentFile(model) : _app.NewProjectDocument(UnitSystem.Metric);
        _app.Active = doc;
        Console.Error.WriteLine($"[host] document {doc.Title} ({(doc.PathName.Length == 0 ? "new project" : doc.PathName)})");
        _app.RaiseApplicationInitialized();
        Console.Error.WriteLine("[host] ready; type a ribbon button name to click it, end input to exit");
    }

    public void Tick()
    {
        try { _ui.Tick(); }
        catch (Exception e) { Console.Error.WriteLine($"[host] idle handler failed: {e.GetBaseException().Message}"); }
    }

    public void Click(string button)
    {
        try
        {
            var result = _ui.Click(button, out var message);
            Console.Error.WriteLine($"[host] {button}: {result}{(string.IsNullOrEmpty(message) ? "" : " - " + message)}");
        }
        catch (Exception e) { Console.Error.WriteLine($"[host] {button}: {e.GetBaseException().Message}"); }
    }

    /// <summary>OnShutdown for every started add-in, newest first, then the documents close.</summary>
    public void Stop()
    {
        foreach (var (name, app) in Enumerable.Reverse(_started))
            try { app.OnShutdown(_ui.Controlled); }
            catch (Exception e) { Console.Error.WriteLine($"[host] {name} failed to shut down: {e.GetBaseException().Message}"); }
        foreach (var d in _app.Documents.ToList()) d.Close(false);
    }
}
