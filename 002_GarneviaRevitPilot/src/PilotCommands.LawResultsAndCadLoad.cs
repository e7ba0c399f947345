/*
 * Reads a saved law-check run archive and returns a filtered, paged JSON summary of its result
 * rows. It also reads a DWG or DXF file by importing it into the document for a moment and walking
 * its geometry. LawResults finds the archive, lets a loaded BIMChecker assembly validate it
 * through reflection if one is present, and then joins result rows to package rules by rule id and
 * version. LoadCad chains CadPath, CadOptions and PlanFor, imports inside a transaction group that
 * its finally block rolls back, and fills a CadData through CollectCad. The result is cached in
 * _cad, keyed by path, write time and unit, while ownsTransaction is held true for the import.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Garnevia.Revit.Pilot;

internal static partial class PilotCommands
{
    private static JObject LawResults(UIApplication app, JObject a)
    {
        // GetFullPath normalises the runs folder so the plain string comparison below can match
        // GetDirectoryName of another full path.
        var runs = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brireren", "BIMChecker", "runs"));
        string path;
        if (a["archive_path"] is not null)
        {
            path = Path.GetFullPath((string)a["archive_path"]);
            // Only a file directly inside runs passes. For example, runs\sub\x.json has the
            // directory runs\sub, and a path using .. is resolved before it is compared, so both
            // are refused.
            if (!string.Equals(Path.GetDirectoryName(path), runs, StringComparison.OrdinalIgnoreCase) ||
                !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("archive_path must be a .json run archive directly inside " + runs);
            if (!File.Exists(path)) throw new FileNotFoundException("No such run archive: " + path);
        }
        else
        {
            // Without archive_path, the .json with the newest write time in runs is used. A
            // missing folder or an empty one leaves path null and gives the error below.
            path = Directory.Exists(runs)
                ? new DirectoryInfo(runs).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName
                : null;
            if (path is null) throw new InvalidOperationException("No law check has been saved yet. Run the law check first.");
        }
        // The size cap is checked before either the add-in loader or the JSON parser reads the
        // file.
        if (new FileInfo(path).Length > 300L * 1024 * 1024)
            throw new InvalidOperationException("The run archive is larger than 300 MB; open it in the BIMChecker results panel instead");

        // Prefer the add-in's own loader: it verifies integrity
        var integrity = "not checked: the law add-in is not loaded";
        // GetType with throwOnError false yields null for assemblies without the type, so the
        // first assembly that has it wins. Only a static Load(string) is looked up.
        var loader = AppDomain.CurrentDomain.GetAssemblies()
            .Select(x => x.GetType("BIMChecker.Core.Results.RunArchive", false))
            .FirstOrDefault(t => t != null)?.GetMethod("Load", new[] { typeof(string) });
        if (loader != null)
        {
            // The loader's return value is discarded; only its throwing matters. Reflection wraps
            // that exception in TargetInvocationException, so the inner message is surfaced.
            try { loader.Invoke(null, new object[] { path }); integrity = "verified by BIMChecker"; }
            catch (TargetInvocationException e) { throw new InvalidDataException("BIMChecker rejected the run archive: " + (e.InnerException?.Message ?? e.Message)); }
        }

        JObject file;
        // DateParseHandling.None keeps date strings such as FinishedAt exactly as stored instead
        // of turning them into DateTime values.
        using (var reader = new JsonTextReader(new StreamReader(path, System.Text.Encoding.UTF8)) { DateParseHandling = DateParseHandling.None })
            file = JObject.Load(reader);
        var run = file["Run"] as JObject ?? throw new InvalidDataException("Not a run archive");
        var snapshot = (file["Snapshot"] as JObject)?["Project"] as JObject;
        var doc = app.ActiveUIDocument?.Document;
        var savedPath = (string)snapshot?["Path"];
        // An empty or missing saved path never counts as the active document.
        var isActive = doc is not null && !string.IsNullOrEmpty(savedPath) &&
                       string.Equals(savedPath, doc.PathName, StringComparison.OrdinalIgnoreCase);
        // The active-document check applies only to the archive picked automatically; an explicit
        // archive_path is accepted for any document.
        if (a["archive_path"] is null && !isActive)
            throw new InvalidOperationException("The latest saved law check is for \"" + (string)snapshot?["Title"] + "\", not the active document. Run the law check on the active document first, or pass archive_path.");

        // earlier runs can hold the same version several times (differing inputs); keep one governing copy per rule version
        var ruleCopies = ((file["Package"] as JObject)?["rules"] as JArray ?? new JArray()).OfType<JObject>()
                    .ToLookup(r => (string)r["rule_id"] + "|" + (string)r["version"]);
        // The first copy per rule_id|version governs. The lookup is kept so by_rule can report how
        // many copies there were.
        var rules = ruleCopies.ToDictionary(g => g.Key, g => g.First());
        // A row can satisfy more than one of these tests. For example, status Pass with
        // provisional_verdict Fail counts as both a fail and a pass.
        bool IsFail(JObject r) { var s = (string)r["status"]; return s == "Fail" || s == "Error" || (string)r["provisional_verdict"] == "Fail"; }
        bool IsPass(JObject r) { return (string)r["status"] == "Pass" || ((string)r["status"] == "Warning" && (string)r["provisional_verdict"] == "Pass"); }
        // A Warning whose provisional_verdict is a string other than Pass or Fail matches none of
        // the three filters.
        bool IsMissing(JObject r) { var s = (string)r["status"]; return s == "NoData" || s == "Manual" || ((string)r["status"] == "Warning" && r["provisional_verdict"]?.Type != JTokenType.String); }
        var show = (string)a["show"] ?? "fails";
        // An unknown show value throws here, before any row is filtered.
        Func<JObject, bool> keep = show switch
        {
            "fails" => IsFail,
            "missing" => IsMissing,
            "passes" => IsPass,
            "all" => _ => true,
            _ => throw new ArgumentException("show must be fails, missing, passes or all")
        };
        var ruleFilter = (string)a["rule_id"];
        var uniqueFilter = (string)a["unique_id"];
        var all = ((run["Results"] as JArray) ?? new JArray()).OfType<JObject>().ToList();
        // Filters combine with AND. unique_id is compared with the id extracted from subject_key,
        // not with subject_key itself.
        var matching = all.Where(keep)
                  .Where(r => ruleFilter is null || (string)r["rule_id"] == ruleFilter).Where(r => uniqueFilter is null || ExtractSubjectId((string)r["subject_key"]) == uniqueFilter).ToList();
        // evidence is capped far lower per page so one call cannot dump a whole check into context
        var evidence = (bool?)a["include_evidence"] == true;
        // The default is 40, clamped to 1..100, or to 1..10 when evidence is requested. For
        // example, limit 50 with include_evidence gives 10, and limit 0 gives 1.
        var limit = Math.Clamp((int?)a["limit"] ?? 40, 1, evidence ? 10 : 100);
        // A negative offset becomes 0. An offset past the end returns no rows while total_matching
        // still reports the full count.
        var offset = Math.Max(0, (int?)a["offset"] ?? 0);
        // Builds the outgoing shape of one result row. The row's own preview flag wins over the
        // rule's, and max_pivot_value wins over max_pivot_number.
        JObject Project(JObject r)
        {
            // Result rows name the version "rule_version" while package rules name it "version". A
            // rule absent from the package yields null section, category and preview, not an error.
            var rule = rules.GetValueOrDefault((string)r["rule_id"] + "|" + (string)r["rule_version"]);
            // With evidence on, evidence_pages reports for each evidence property only the count
            // of its children, not their contents.
            var ev = r["evidence"] as JObject;
            return new JObject
            {
                ["unique_id"] = ExtractSubjectId((string)r["subject_key"]),
                ["verdict"] = (string)r["provisional_verdict"],
                ["status"] = (string)r["status"],
                ["rule"] = (string)r["rule_id"] + " " + (string)r["rule_version"],
                ["section"] = (string)rule?["law_reference"],
                ["source"] = (string)(r["measurement"] as JObject)?["source"],
                ["preview"] = (bool?)r["preview"] ?? (bool?)rule?["preview"],
                ["max_value"] = ToRoundedNumber(r["measured"]),
                ["pivot"] = (string)r["max_pivot_value"] ?? (string)r["max_pivot_number"],
                ["category"] = (string)rule?["category"],
                ["system_type"] = (string)r["system_type"],
                ["message"] = (string)r["message"],
                ["ai_explanation"] = (string)r["ai_explanation"],
                ["missing"] = r["reason_codes"],
                ["human_review"] = (string)r["legal_review_disclaimer"],
                ["math"] = (bool?)r["math_matches"],
                ["inputs"] = r["measurement"],
                ["related_elements"] = evidence ? r["element_ids"] : null,
                ["qto_related_elements"] = evidence ? r["qto_related_elements"] : null,
                ["evidence_pages"] = evidence && ev is not null ? new JObject(ev.Properties().Select(p => new JProperty(p.Name, p.Value.Count()))) : null
            };
        }
        // Paging applies only to rows. The totals and the per-rule breakdown below use every
        // matching row.
        var rows = new JArray(matching.Skip(offset).Take(limit).Select(Project));
        // by_rule is offset-independent on purpose: a paging agent must not lose the breakdown
        var byRule = new JArray(matching.GroupBy(r => (string)r["rule_id"] + "|" + (string)r["rule_version"])
            .Select(g =>
            {
                // When the rule is missing from the package, rule_id and version fall back to the
                // first row of the group, and the other rule fields stay null.
                var rule = rules.GetValueOrDefault(g.Key);
                return new JObject
                {
                    ["rule_id"] = (string)rule?["rule_id"] ?? (string)g.First()["rule_id"],
                    ["version"] = (string)rule?["version"] ?? (string)g.First()["rule_version"],
                    ["rule_name"] = (string)rule?["title"],
                    ["section"] = (string)rule?["law_reference"],
                    ["engine"] = (string)rule?["engine"],
                    ["preview"] = (bool?)rule?["preview"],
                    ["rules_run_copies"] = ruleCopies[g.Key].Count(),
                    ["matching_rows"] = g.Count(),
                    ["verdicts"] = new JObject(g.GroupBy(r => (string)r["provisional_verdict"] ?? (string)r["status"]).Select(v => new JProperty(v.Key, v.Count())))
                };
            }).OrderByDescending(r => (int)r["matching_rows"]));
        // provisional_fail and provisional_pass count every row in the run, not just the rows that
        // match the filters. active_document_modified_now is null unless the archive belongs to
        // the active document.
        return new JObject
        {
            ["archive_path"] = path,
            ["integrity"] = integrity,
            ["run"] = new JObject
            {
                ["run_id"] = run["RunId"],
                ["finished_at"] = run["FinishedAt"],
                ["base_date"] = run["BaseDate"],
                ["phase"] = run["Phase"],
                ["package_id"] = run["PackageId"],
                ["document"] = snapshot?["Title"],
                ["document_path"] = savedPath,
                ["is_active_document"] = isActive,
                ["active_document_modified_now"] = isActive ? doc.IsModified : null,
                ["rules_run"] = run["ActiveRules"],
                ["result_rows"] = all.Count,
                ["status_counts"] = run["Counts"],
                ["provisional_fail"] = all.Count(r => (string)r["provisional_verdict"] == "Fail"),
                ["provisional_pass"] = all.Count(r => (string)r["provisional_verdict"] == "Pass"),
                ["warnings"] = run["Warnings"]
            },
            ["show"] = show,
            ["total_matching"] = matching.Count,
            ["offset"] = offset,
            ["returned"] = rows.Count,
            ["by_rule"] = byRule,
            ["rows"] = rows,
            ["assessment"] = "Saved results of one past run; the model may have changed since (compare finished_at, re-run after edits). Only status Pass/Fail is a confirmed verdict. status Warning with provisional_verdict is a reference verdict from estimated or unreviewed inputs; preview=true rules have not passed legal review. NoData/Manual need user input in the law add-in, not model edits."
        };
    }

    /// <summary>
    /// The null check runs before GetFullPath. The extension test is case-insensitive, and files
    /// over 100 MB are refused.
    /// </summary>
    private static string CadPath(JObject a)
    {
        var path = Path.GetFullPath((string)a["path"] ?? throw new ArgumentException("path required"));
        if (!path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) && !path.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Only .dwg and .dxf files are supported");
        if (!File.Exists(path)) throw new FileNotFoundException("CAD file not found: " + path);
        if (new FileInfo(path).Length > 100L * 1024 * 1024) throw new ArgumentException("The CAD file is larger than 100 MB");
        return path;
    }

    /// <summary>
    /// unit is also handed back so LoadCad can put it in its cache key. auto maps to
    /// ImportUnit.Default, and any other unlisted value throws.
    /// </summary>
    private static DWGImportOptions CadOptions(JObject a, out string unit)
    {
        unit = (string)a["unit"] ?? "auto";
        // The import is placed at the origin and includes all views and hidden layers.
        // Near-orthogonal lines are left uncorrected, so coordinates stay as drawn.
        var options = new DWGImportOptions
        {
            Placement = ImportPlacement.Origin,
            ThisViewOnly = false,
            OrientToView = true,
            VisibleLayersOnly = false,
            AutoCorrectAlmostVHLines = false,
            ColorMode = ImportColorMode.Inverted
        };
        options.Unit = unit switch
        {
            "auto" => ImportUnit.Default,
            "mm" => ImportUnit.Millimeter,
            "cm" => ImportUnit.Centimeter,
            "m" => ImportUnit.Meter,
            "inch" => ImportUnit.Inch,
            "foot" => ImportUnit.Foot,
            _ => throw new ArgumentException("unit must be auto, mm, cm, m, inch or foot")
        };
        return options;
    }

    /// <summary>
    /// Only non-template floor plans that have an associated level are candidates. Without
    /// level_id, the plan on the lowest level by project elevation is chosen.
    /// </summary>
    private static ViewPlan PlanFor(Document doc, JObject a)
    {
        var plans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan && v.GenLevel is not null).ToList();
        if (a["level_id"] is null)
            return plans.OrderBy(v => v.GenLevel.ProjectElevation).FirstOrDefault() ??
                   throw new InvalidOperationException("The document has no floor plan view to place a CAD file in");
        // The id must name a Level, and one of the candidate plans must be generated from that
        // level.
        var level = doc.GetElement(new ElementId((long)a["level_id"])) as Level ?? throw new ArgumentException("Valid level_id required");
        return plans.FirstOrDefault(v => v.GenLevel.Id == level.Id) ??
               throw new InvalidOperationException("Level " + level.Name + " has no floor plan view; create the level with with_floor_plan=true");
    }

    /// <summary>
    /// block is the index in data.Blocks of the enclosing block, or -1 at the top. depth 0 is the
    /// import instance itself, which is recursed into but never recorded as a block.
    /// </summary>
    private static void CollectCad(Document doc, IEnumerable<GeometryObject> objects, CadData data, int block, int depth)
    {
        foreach (var obj in objects)
        {
            var style = doc.GetElement(obj.GraphicsStyleId) as GraphicsStyle;
            var layer = style?.GraphicsStyleCategory?.Name ?? "";
            switch (obj)
            {
                // At depth 6 and beyond, an instance matches no other case and is only counted in
                // data.Other.
                case GeometryInstance gi when depth < 6:
                    var t = gi.Transform;
                    var nested = block;
                    if (depth > 0)
                    {
                        string symbol = null;
                        // A failed symbol lookup is swallowed, leaving the block name null.
                        try { symbol = doc.GetElement(gi.GetSymbolGeometryId().SymbolId)?.Name; } catch { }
                        // Rotation is the angle of BasisX in degrees; for example, BasisX (0,1,0)
                        // gives 90. Scale is the length of BasisX, and the origin is converted
                        // from feet to metres.
                        data.Blocks.Add(new CadBlock { Name = symbol, Layer = layer, X = t.Origin.X * MetersPerFoot, Y = t.Origin.Y * MetersPerFoot, Rotation = Math.Atan2(t.BasisX.Y, t.BasisX.X) * 180.0 / Math.PI, Scale = t.BasisX.GetLength() });
                        nested = data.Blocks.Count - 1;
                    }
                    // Items added after this mark belong to this block, including items of blocks
                    // nested inside it.
                    var mark = data.Items.Count;
                    CollectCad(doc, gi.GetInstanceGeometry(), data, nested, depth + 1);
                    if (depth <= 0) break;
                    var curves = data.Items.Skip(mark).ToList();
                    var own = data.Blocks[nested];
                    own.Curves = curves.Count;
                    if (curves.Count > 0)
                    {
                        // Points alternate x and y, so even indices are x and odd indices are y.
                        // The box is [minX, minY, maxX, maxY].
                        var xs = curves.SelectMany(i => i.Points.Where((_, n) => n % 2 == 0)).ToList();
                        var ys = curves.SelectMany(i => i.Points.Where((_, n) => n % 2 == 1)).ToList();
                        own.Box = new[] { xs.Min(), ys.Min(), xs.Max(), ys.Max() };
                        // A block with an empty layer takes the most common layer among its
                        // curves; on a tie, the layer met first wins.
                        if (own.Layer.Length == 0) own.Layer = curves.GroupBy(i => i.Layer).OrderByDescending(g => g.Count()).First().Key;
                    }
                    break;
                case Line l: AddCadItem("line", false, l.Length, [l.GetEndPoint(0), l.GetEndPoint(1)]); break;
                // An unbound arc is a full circle, stored as its centre plus one point on the
                // circle, so the radius can be recovered from those two points.
                case Arc ar when !ar.IsBound: AddCadItem("circle", true, ar.Length, [ar.Center, ar.Center + ar.XDirection * ar.Radius]); break;
                // An arc is stored as start, midpoint at normalised parameter 0.5, end and centre.
                case Arc ar: AddCadItem("arc", false, ar.Length, [ar.GetEndPoint(0), ar.Evaluate(0.5, true), ar.GetEndPoint(1), ar.Center]); break;
                case PolyLine pl:
                    var pts = pl.GetCoordinates();
                    // The polyline counts as closed when its first and last points coincide within
                    // 1e-6 feet. The repeated last point is then dropped, so a square with 5
                    // coordinates is stored as 4 points.
                    var closed = pts.Count > 2 && pts[0].DistanceTo(pts[^1]) < 1e-6;
                    var len = 0.0;
                    for (var i = 1; i < pts.Count; i++) len += pts[i].DistanceTo(pts[i - 1]);
                    AddCadItem("poly", closed, len, (closed ? pts.Take(pts.Count - 1) : pts).ToArray());
                    break;
                case Curve c:
                    // Any other curve type is tessellated into points and stored as an open
                    // polyline, with its length taken from the curve.
                    AddCadItem("poly", false, c.Length, c.Tessellate().ToArray());
                    break;
                default:
                    data.Other++;
                    break;
            }
            continue;

            // Bundles this iteration's enclosing block and layer into the two ref structs that the
            // static AddCadItem overload takes.
            void AddCadItem(string type, bool closed, double length, XYZ[] ps)
            {
                // Stored as x, y pairs in metres, the layout every reader of CadItem.Points expects.
                var context = new CadBlockRef { data = data, block = block };
                var layerInfo = new CadLayerInfo { layer = layer };
                PilotCommands.AddCadItem(type, closed, length, ps, ref context, ref layerInfo);
            }
        }
    }

    private static CadData LoadCad(Document doc, JObject a)
    {
        var path = CadPath(a);
        var options = CadOptions(a, out var unit);
        // Changing the file's write time or the unit produces a new key and a fresh import. Only
        // the most recent result is cached.
        var key = path.ToUpperInvariant() + "|" + File.GetLastWriteTimeUtc(path).Ticks + "|" + unit;
        // The cache is checked before the document state, so a cached result is returned even
        // while the document is read-only or a transaction is open.
        if (_cad?.Key == key) return _cad;
        // IsModifiable means a transaction is already open, and a new transaction group cannot
        // start inside it.
        if (doc.IsReadOnly || doc.IsModifiable) throw new InvalidOperationException("Document is not available: reading a CAD file needs a temporary import");
        // An empty argument object makes PlanFor pick the lowest floor plan.
        var plan = PlanFor(doc, new JObject());
        var data = new CadData { Key = key, UnitUsed = unit };
        // The previous flag value is restored in the finally block, even when the import throws.
        var before = ownsTransaction;
        ownsTransaction = true;
        using var group = new TransactionGroup(doc, "Garnevia Pilot: read CAD file");
        group.Start();
        try
        {
            using (var tx = new Transaction(doc, "Garnevia Pilot: temporary CAD import"))
            {
                tx.Start();
                // The preprocessor's Messages feed the rejection text, and its Warnings are copied
                // into data once the commit succeeds.
                var errors = new RollBackErrors { DeleteWarnings = true };
                var failures = tx.GetFailureHandlingOptions().SetFailuresPreprocessor(errors).SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(failures);
                if (!doc.Import(path, options, plan, out var id) || id == ElementId.InvalidElementId)
                    throw new InvalidOperationException("Revit could not import the CAD file");
                // The import must be committed so its element and geometry can be read. The
                // enclosing group still undoes it afterwards.
                if (tx.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit rejected the CAD file" + (errors.Messages.Count == 0 ? "" : ": " + string.Join(" | ", errors.Messages)));
                data.Warnings.AddRange(errors.Warnings);
                var import = doc.GetElement(id) as ImportInstance ?? throw new InvalidOperationException("The import produced no CAD instance");
                // IncludeNonVisibleObjects also collects geometry that Revit would hide in a view.
                var geometry = import.get_Geometry(new Options { IncludeNonVisibleObjects = true }) ??
                               throw new InvalidOperationException("The CAD file holds no readable geometry");
                CollectCad(doc, geometry, data, -1, 0);
            }
        }
        finally
        {
            group.RollBack(); // everything is rolled back
            ownsTransaction = before;
        }
        // The result is stored in _cad only when the import and geometry walk finish without an
        // exception.
        return _cad = data;
    }
}
