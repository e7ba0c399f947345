/*
 * Holds per-document state and argument parsing for the pilot commands. Each document gets a
 * random id keyed by its owner UniqueId, upper-cased path and title. Callers must send that id
 * back, so a command fails once the active document changes. Opening a document issues a fresh id
 * and drops its change history.
 */
using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json.Linq;
using Pipes = System.IO.Pipes;

namespace Garnevia.Revit.Pilot;

static partial class PilotCommands
{
  /// <summary>
  /// Maps each document key to its issued id; Id fills in entries lazily for documents that Opened
  /// never saw.
  /// </summary>
  static readonly Dictionary<string, string> Ids = new();
  static string? _restartToken;
  static string[]? _restartDocs;
  static readonly string[] WriteActions = ["element_material", "set_parameter", "move_element", "delete_element",
    "add_wall", "add_room", "add_floor", "add_door", "add_window", "add_stair", "add_railing", "tag_element", "delete_document_element",
    "add_curtain_wall", "add_section", "import_drawing", "import_drawing_preview", "import_dxf", "web_page", "check_updates",
    "set_material", "add_material_shade", "set_document_metadata", "create_area_plan",
    "place_openings", "change_type", "create_levels", "create_grids", "create_view"];
  /// <summary>
  /// Change records per document key, cleared by Opened.
  /// </summary>
  static readonly Dictionary<string, List<ChangeRecord>> History = new();
  static (string docId, ChangeRecord record)? _pendingUndo;
  static bool ownsTransaction;

  internal static void Opened(Document d) { Ids[DocumentKey(d)] = Guid.NewGuid().ToString("N"); History.Remove(DocumentKey(d)); }
  /// <summary>
  /// Family documents use the owner family's UniqueId and projects use ProjectInformation's, so one
  /// file opened twice under the same path and title shares one key.
  /// </summary>
  static string DocumentKey(Document d) => (d.IsFamilyDocument ? d.OwnerFamily.UniqueId : d.ProjectInformation.UniqueId) + "|" + d.PathName.ToUpperInvariant() + "|" + d.Title;
  static string Id(Document d) { string k = DocumentKey(d); if (!Ids.TryGetValue(k, out var v)) Ids[k] = v = Guid.NewGuid().ToString("N"); return v; }
  static JObject Info(Document d) => new() { ["doc_id"] = Id(d), ["title"] = d.Title, ["path"] = d.PathName, ["modified"] = d.IsModified, ["read_only"] = d.IsReadOnly, ["linked"] = d.IsLinked };
  static Document Active(UIApplication app, JObject args)
  {
    var d = app.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No active document");
    // A missing doc_id casts to null and never matches, so it is rejected as well.
    if ((string?)args["doc_id"] != Id(d)) throw new InvalidOperationException("Active document changed. Call status and use its doc_id.");
    return d;
  }
  [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)] static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
  /// <summary>
  /// Rejects a null token, NaN and both infinities.
  /// </summary>
  static double Number(JToken? t) => t == null ? throw new ArgumentException("Number required") : t.Value<double>() is var n && double.IsFinite(n) ? n : throw new ArgumentException("Finite number required");
  /// <summary>
  /// Input is in meters and is divided into feet, e.g. [3.048, 0, 0] becomes XYZ(10, 0, 0).
  /// </summary>
  static XYZ Point(JToken? t) => t is JArray a && a.Count == 3 ? new XYZ(Number(a[0]), Number(a[1]), Number(a[2])) / MetersPerFoot : throw new ArgumentException("Point must be [x,y,z] in meters");
  const double MetersPerFoot = .3048;
  static string FilePath(JObject args)
  {
    // Relative paths resolve against the process working directory before the extension check.
    var path = Path.GetFullPath((string?)args["path"] ?? throw new ArgumentException("path required"));
    if (!path.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Only .rvt files are supported");
    return path;
  }
  /// <summary>
  /// Equals MetersPerFoot squared (0.3048 × 0.3048).
  /// </summary>
  const double SquareMetersPerSquareFoot = .09290304;
  static CadData? _cad;
  static readonly ViewType[] ShownViewTypes = [ViewType.FloorPlan, ViewType.Section, ViewType.Elevation, ViewType.Detail, ViewType.DrawingSheet, ViewType.Legend, ViewType.ThreeD];
}
