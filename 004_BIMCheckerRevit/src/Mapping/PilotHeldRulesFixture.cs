/*
 * Runs a test-only fixture against a Revit document to check how a set of rule definitions behaves
 * on known inputs. It loads the stored draft definitions and any overlay files and marks every
 * rule and measure verified in memory only. Inside one transaction group it binds test shared
 * parameters, writes known values onto three host windows, the project information, a new heated
 * floor and an optional parking element, and then runs the check engine. Each result is compared
 * with an expected applicability, provisional verdict, measurement and reason code, and the first
 * mismatch throws. The finally block restores the shared-parameter file path and rolls back the
 * group, so the model changes never persist; only the JSON summary and the parameter text file
 * stay in the output folder.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BIMChecker.Revit.Mapping;

/// <summary>
/// Keeps no state between calls: the package, the chosen elements, the engine runs and the recorded
/// cases are all locals of Run.
/// </summary>
internal static class PilotHeldRulesFixture
{
    /// <summary>
    /// The overlay files are looked up in this file's directory too, so the definitions and their
    /// overlays have to sit side by side.
    /// </summary>
    internal static string DefinitionsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GarneviaRevitPilot", "law-fixtures", "held14-definitions.json");

    /// <summary>
    /// Gives 64 uppercase hex characters for the 32-byte digest; BitConverter puts dashes between
    /// bytes ("AB-CD-…"), and the Replace call removes them.
    /// </summary>
    private static string Sha256(byte[] bytes)
    {
        using var hash = SHA256.Create();
        return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "");
    }

    /// <summary>
    /// Returns a not_available object when the definitions file is absent; otherwise it returns the
    /// summary that is also written to folder. Any mismatch, rejected binding or failed commit
    /// throws InvalidOperationException, and the finally block still runs.
    /// </summary>
    public static JObject Run(Document doc, string phaseName, string folder)
    {
        // Only documents whose title starts with this prefix are accepted, because the run creates
        // elements and writes parameter values (later rolled back).
        if (!doc.Title.StartsWith("basic_sample2_fixture")) throw new InvalidOperationException(
            "Isolated fixture required");
        // This early return happens before the shared-parameter path is swapped and before any
        // transaction, so nothing is changed and nothing is written.
        if (!File.Exists(DefinitionsPath)) return new JObject {
            ["test_only"] = true,
            ["not_available"] = "held14 definitions were not supplied"
        };
        // The raw bytes are kept so the reported hash covers the exact file content, not the
        // parsed JSON.
        var definitionBytes = File.ReadAllBytes(DefinitionsPath);
        // GetString keeps a leading byte-order mark as U+FEFF; trimming it lets parsing start at
        // the JSON itself.
        var agenda = JObject.Parse(Encoding.UTF8.GetString(definitionBytes).TrimStart('\uFEFF'));
        var package = new RulePackage { PackageId = "TEST-ONLY-held14",
            Note = "시험 전용: draft 정의를 메모리에서만 verified로 실행" };
        package.Rules.AddRange(agenda["rules"]!.ToObject<List<RuleDefinition>>()!);
        package.Measures.AddRange(agenda["measures"]!.ToObject<List<MeasureDefinition>>()!);
        // Checked before overlays are applied, so only the stored file must hold exactly 14
        // drafts. Overlays may replace or add rules, which is why the result reports the final
        // package.Rules.Count.
        if (package.Rules.Count != 14 || package.Rules.Any(r => r.Status != "draft")) throw new InvalidOperationException(
            "Expected 14 stored draft definitions");
        var overlayHashes = new JObject();
        // Ordinal ordering makes the overlay sequence deterministic. If held-overlay-a and
        // held-overlay-b both define the same RuleId, the one from b remains because it is applied
        // last.
        foreach (var path in Directory.GetFiles(Path.GetDirectoryName(DefinitionsPath)!, "held-overlay-*.json")
                     .OrderBy(p => p, StringComparer.Ordinal))
        {
            var bytes = File.ReadAllBytes(path);
            // Each overlay's hash is recorded under its file name, even when the overlay changes
            // nothing.
            overlayHashes[Path.GetFileName(path)] = Sha256(bytes);
            var overlay = JObject.Parse(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            foreach (var rule in overlay["rules"]!.ToObject<List<RuleDefinition>>()!)
            {
                // Overlay rules must also be stored drafts. A rule with a matching RuleId is
                // removed before the new one is added, so there is one entry per id, placed at the
                // end of the list.
                if (rule.Status != "draft") throw new InvalidOperationException(
                    "Overlay definitions must be stored drafts");
                package.Rules.RemoveAll(r => r.RuleId == rule.RuleId);
                package.Rules.Add(rule);
            }
            // Unlike rules, measures are only added when their id is missing, so a measure already
            // in the package keeps its existing definition.
            foreach (var measure in overlay["measures"]!.ToObject<List<MeasureDefinition>>()!)
                if (package.FindMeasure(measure.MeasureId) is null) package.Measures.Add(measure);
        }
        // Recorded before execution; the RULE-0057 cases below run only when this is true.
        var hasRule0057 = package.Rules.Any(r => r.RuleId == "RULE-0057");
        // The verified status exists only in these in-memory objects. The stored files are not
        // rewritten, and the later stored-package run rebuilds the drafts from agenda.
        foreach (var rule in package.Rules) rule.Status = "verified";
        foreach (var measure in package.Measures) measure.Status = "verified";

        // Writes a shared-parameter file that holds only the tab-separated header rows. Groups and
        // definitions are added later through the Revit API once the application points at this
        // file.
        var definitions = Path.Combine(folder, "TEST-ONLY-held14-parameters.txt");
        File.WriteAllText(definitions,
            "# Test definitions\r\n*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n" +
            "*GROUP\tID\tNAME\r\n*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\t" +
            "VISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
        // Saved so the finally block can point the application back at the user's shared-parameter
        // file.
        var originalSharedFile = doc.Application.SharedParametersFilename;
        // Every transaction committed below belongs to this group, and RollBack in finally undoes
        // all of them, on success as well as on failure.
        using var group = new TransactionGroup(doc, "TEST ONLY held rules");
        group.Start();
        try
        {
            doc.Application.SharedParametersFilename = definitions;
            // OpenSharedParameterFile reads the file set on the previous line, so the assignment
            // has to come first.
            var definitionsGroup = doc.Application.OpenSharedParameterFile().Groups.Create("TEST ONLY held14");
            // Single throws when the phase name is missing or appears more than once.
            var phase = doc.Phases.Cast<Phase>().Single(p => p.Name == phaseName);
            // This baseline is taken before any test parameters exist and is used only to choose
            // the host windows and the parking element.
            var baseline = RevitExtractor.Extract(doc, phaseName);
            // An empty LinkPath keeps windows that belong to this document rather than a linked
            // one. The first three that resolve by UniqueId are taken, in extractor order.
            var hosts = baseline.Windows.Where(w => w.Key.LinkPath == "").Select(w =>
                doc.GetElement(w.Key.UniqueId)).Where(e => e != null).Take(3).ToList();
            if (hosts.Count != 3) throw new InvalidOperationException(
                "Three host window instances required");
            // The parking element must be in the parking category and also present in the baseline
            // extraction. When none is found, the parking bindings, values and RULE-0324 case are
            // all skipped.
            var parkingElement = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Parking).WhereElementIsNotElementType().FirstOrDefault(
                    e => baseline.Parking.Any(p => p.Key.UniqueId == e.UniqueId));
            var parkingAvailable = parkingElement is not null;
            // Converts metres into Revit internal length units for layer widths and floor
            // coordinates.
            double internalUnits(double meters) => UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);
            // Creates a material and a solid thermal asset, each with a GUID suffix so repeated
            // calls never reuse a name. The conductivity is converted from W/(m·K), and the
            // asset's property set becomes the material's thermal aspect.
            ElementId thermalMaterial(string name, double conductivity)
            {
                var material = (Material)doc.GetElement(Material.Create(doc,
                    "TEST-ONLY-" + name + "-" + Guid.NewGuid().ToString("N")));
                var asset = new ThermalAsset("TEST-ONLY-" + name + "-" + Guid.NewGuid().ToString("N"),
                    ThermalMaterialType.Solid) {
                    ThermalConductivity = UnitUtils.ConvertToInternalUnits(conductivity, UnitTypeId.WattsPerMeterKelvin) };
                material.SetMaterialAspectByPropertySet(MaterialAspect.Thermal, PropertySetElement.Create(doc, asset).Id);
                return material.Id;
            }
            // Reads the instance parameter first and falls back to the element type's parameter
            // when the instance has none or has no value, returning metres.
            double nominalMeters(Element e, BuiltInParameter id)
            {
                var p = e.get_Parameter(id);
                if (p is null || !p.HasValue) p = doc.GetElement(e.GetTypeId())?.get_Parameter(id);
                return UnitUtils.ConvertFromInternalUnits(p!.AsDouble(), UnitTypeId.Meters);
            }
            // Caches each created definition by name, so a name bound to a second category reuses
            // its definition instead of creating another one in the group.
            var bound = new Dictionary<string, Definition>();
            // When the definition is already bound, its existing categories are copied into the
            // new set and the binding is replaced with ReInsert; otherwise it is inserted. A false
            // return from either call aborts the run.
            void bind(BuiltInCategory category, ForgeTypeId spec, string[] names)
            {
                foreach (var name in names)
                {
                    if (!bound.TryGetValue(name, out var definition))
                    {
                        using var o = new ExternalDefinitionCreationOptions(name, spec);
                        bound[name] = definition = definitionsGroup.Definitions.Create(o);
                    }
                    var categories = doc.Application.Create.NewCategorySet();
                    var current = doc.ParameterBindings[definition] as InstanceBinding;
                    if (current is not null)
                        foreach (Category c in current.Categories) categories.Insert(c);
                    categories.Insert(Category.GetCategory(doc, category));
                    var binding = doc.Application.Create.NewInstanceBinding(categories);
                    if (!(current is null ? doc.ParameterBindings.Insert(definition, binding,
                            GroupTypeId.Data) : doc.ParameterBindings.ReInsert(definition, binding, GroupTypeId.Data)))
                        throw new InvalidOperationException("Fixture binding rejected: " + name);
                }
            }
            Floor floor;
            double expectedFloorRatio;
            // Bindings, element values, the new floor type and the floor are all made in this one
            // transaction and committed before extraction.
            using (var binding = new Transaction(doc, "TEST ONLY held rule parameters"))
            {
                binding.Start();
                // The spec passed to bind decides which branch of set applies later: YesNo takes
                // bools, Integer takes ints, Text takes strings and Length takes doubles in
                // metres.
                bind(BuiltInCategory.OST_Windows, SpecTypeId.Boolean.YesNo, new[] {
                    "BIMChecker_IsFirefighterAccessWindow", "BIMChecker_FirefighterWindowOnGuardedBalcony",
                    "BIMChecker_GlassPane1HasFilm", "BIMChecker_GlassPane2HasFilm", "BIMChecker_GlassPane3HasFilm"});
                bind(BuiltInCategory.OST_Windows, SpecTypeId.Length, new[] {
                    "BIMChecker_FirefighterSillHeightFromFinishedFloor", "BIMChecker_FirefighterTriangleDiameter",
                    "BIMChecker_FirefighterStrikeDiameter", "BIMChecker_GlassPane1Thickness",
                    "BIMChecker_GlassPane2Thickness", "BIMChecker_GlassPane3Thickness",
                    "BIMChecker_GlassPane2FilmThickness", "BIMChecker_FirefighterGlassWidth",
                    "BIMChecker_FirefighterGlassHeight"});
                bind(BuiltInCategory.OST_Windows, SpecTypeId.Int.Integer, new[] { "BIMChecker_GlassPaneCount" });
                bind(BuiltInCategory.OST_Windows, SpecTypeId.String.Text, new[] {
                    "BIMChecker_GlassPane1Kind", "BIMChecker_GlassPane2Kind", "BIMChecker_GlassPane3Kind"});
                bind(BuiltInCategory.OST_ProjectInformation, SpecTypeId.Boolean.YesNo, new[] {
                    "BIMChecker_RoadIsStatutory", "BIMChecker_RoadTerrainDesignated", "BIMChecker_RoadIsDeadEnd",
                    "BIMChecker_RoadMotorVehicleOnly", "BIMChecker_FrontageExemptionRecognized",
                    "BIMChecker_SitePassageWideUse500"});
                bind(BuiltInCategory.OST_ProjectInformation, SpecTypeId.Length, new[] {
                    "BIMChecker_RoadWidth", "BIMChecker_RoadFrontageLength", "BIMChecker_SitePassageClearWidth",
                    "BIMChecker_BuildingLineSetback", "BIMChecker_AdjacentLotSetback"});
                // 바닥 Hidden 파라미터는 슬래브 자체에 둔다. 형식의 값은 같은 형식을 쓰는 다른 바닥에 번진다.
                bind(BuiltInCategory.OST_Floors, SpecTypeId.Boolean.YesNo, new[] {
                    "BIMChecker_IsHeatedFloor", "BIMChecker_HeatingInsulationPositionExempt"});
                bind(BuiltInCategory.OST_Floors, SpecTypeId.Length, new[] {
                    "BIMChecker_HeatingUndersideDepth", "BIMChecker_SlabTopDepth"});
                bind(BuiltInCategory.OST_Floors, SpecTypeId.String.Text, new[] { "BIMChecker_HeatedFloorPart" });
                // Parking parameters are bound only when a parking element was found, since the
                // set calls for them are guarded in the same way.
                if (parkingAvailable) {
                    bind(BuiltInCategory.OST_Parking, SpecTypeId.Boolean.YesNo, new[] {
                        "BIMChecker_IsAttachedParking", "BIMChecker_IsParkingStall",
                        "BIMChecker_AttachedParkingExemptionRecognized", "BIMChecker_IsSelfPropelledParking"});
                    bind(BuiltInCategory.OST_Parking, SpecTypeId.Int.Integer,
                        new[] { "BIMChecker_ParkingFacilityTotalSpaces" });
                    bind(BuiltInCategory.OST_Parking, SpecTypeId.Length,
                        new[] { "BIMChecker_ParkingClearHeight" });
                }
                // Regenerates so the newly bound parameters can be found on the elements before
                // any value is set.
                doc.Regenerate();
                // Requires exactly one parameter with the name (Single throws otherwise). It
                // dispatches on the runtime type: bool becomes 1 or 0, int and string are set as
                // they are, and any other value is cast to double and converted from metres, so
                // 0.75 becomes about 2.46 ft. hosts[0] gets a full two-pane firefighter window,
                // hosts[1] one pane with no sizes or sill height, and hosts[2] is marked as not a
                // firefighter window.
                static void set(Element e, string name, object value)
                {
                    var p = e.GetParameters(name).Single();
                    if (!(value is bool b ? p.Set(b ? 1 : 0) : value is int i ? p.Set(i) :
                        value is string s ? p.Set(s) : p.Set(UnitUtils.ConvertToInternalUnits(
                            (double)value, UnitTypeId.Meters))))
                        throw new InvalidOperationException("Cannot set " + name);
                }
                set(hosts[0], "BIMChecker_IsFirefighterAccessWindow", true);
                set(hosts[0], "BIMChecker_FirefighterWindowOnGuardedBalcony", false);
                set(hosts[0], "BIMChecker_GlassPaneCount", 2);
                set(hosts[0], "BIMChecker_GlassPane1Kind", "Float");
                set(hosts[0], "BIMChecker_GlassPane1Thickness", 0.006);
                set(hosts[0], "BIMChecker_GlassPane2Kind", "Tempered");
                set(hosts[0], "BIMChecker_GlassPane2Thickness", 0.005);
                set(hosts[0], "BIMChecker_FirefighterTriangleDiameter", 0.25);
                set(hosts[0], "BIMChecker_FirefighterStrikeDiameter", 0.02);
                set(hosts[0], "BIMChecker_FirefighterSillHeightFromFinishedFloor", 0.75);
                set(hosts[0], "BIMChecker_FirefighterGlassWidth", 0.95);
                set(hosts[0], "BIMChecker_FirefighterGlassHeight", 1.10);
                set(hosts[1], "BIMChecker_IsFirefighterAccessWindow", true);
                set(hosts[1], "BIMChecker_FirefighterWindowOnGuardedBalcony", false);
                set(hosts[1], "BIMChecker_GlassPaneCount", 1);
                set(hosts[1], "BIMChecker_GlassPane1Kind", "Float");
                set(hosts[1], "BIMChecker_GlassPane1Thickness", 0.008);
                set(hosts[2], "BIMChecker_IsFirefighterAccessWindow", false);
                // These road and site values are the measurements expected later in the
                // project-level cases, for example a road width of 6.0 for RULE-0008 and a
                // frontage of 1.5 for RULE-0013.
                var info = doc.ProjectInformation;
                set(info, "BIMChecker_RoadIsStatutory", true);
                set(info, "BIMChecker_RoadTerrainDesignated", false);
                set(info, "BIMChecker_RoadIsDeadEnd", false);
                set(info, "BIMChecker_RoadMotorVehicleOnly", false);
                set(info, "BIMChecker_FrontageExemptionRecognized", false);
                set(info, "BIMChecker_SitePassageWideUse500", false);
                set(info, "BIMChecker_RoadWidth", 6.0);
                set(info, "BIMChecker_RoadFrontageLength", 1.5);
                set(info, "BIMChecker_SitePassageClearWidth", 1.6);
                set(info, "BIMChecker_BuildingLineSetback", 2.5);
                set(info, "BIMChecker_AdjacentLotSetback", 1.2);
                // Uses the first host window's level; when that is not a Level, it falls back to
                // the level with the lowest elevation.
                var roomLevel = doc.GetElement(hosts[0].LevelId) as Level ?? new FilteredElementCollector(doc)
                    .OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First();
                // Takes the first layered floor type that is not a foundation slab; First throws
                // when none exists.
                var floorType = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                    .First(t => t.GetCompoundStructure() is not null && !t.IsFoundationSlab);
                // Works on a duplicate with a unique name, so the existing floor type and the
                // floors using it are unchanged.
                var heatedType = (FloorType)floorType.Duplicate("TEST-ONLY-heated-floor-" + Guid.NewGuid().ToString("N"));
                var structure = heatedType.GetCompoundStructure();
                // Three layers from top to bottom: 0.05 m of mortar, 0.10 m of insulation and 0.20
                // m of slab, 0.35 m in total, each with its own conductivity.
                structure.SetLayers(new List<CompoundStructureLayer> {
                    new(internalUnits(0.05), MaterialFunctionAssignment.Structure, thermalMaterial("mortar", 1.4)),
                    new(internalUnits(0.10), MaterialFunctionAssignment.Structure, thermalMaterial("insulation", .034)),
                    new(internalUnits(0.20), MaterialFunctionAssignment.Structure, thermalMaterial("slab", 2.3))});
                // With no shell layers, all three layers count as core. Index 2 marks the 0.20 m
                // slab layer as the structural material.
                structure.SetNumberOfShellLayers(ShellLayerType.Interior, 0);
                structure.SetNumberOfShellLayers(ShellLayerType.Exterior, 0);
                structure.StructuralMaterialIndex = 2;
                // Validated before SetCompoundStructure, so an invalid layer set stops the run
                // with Revit's error list instead of being applied.
                if (!structure.IsValid(doc, out var errors, out _))
                    throw new InvalidOperationException("Test floor structure invalid: " +
                        string.Join(",", errors.Select(e => e.Key + ":" + e.Value)));
                heatedType.SetCompoundStructure(structure);
                var boundary = new CurveLoop();
                // A 4 m by 4 m square whose corner sits 2000 internal units along x and y from the
                // origin, at the chosen level's elevation.
                var bp = new[] { new XYZ(2000, 2000, roomLevel.Elevation),
                    new XYZ(2000 + internalUnits(4), 2000, roomLevel.Elevation),
                    new XYZ(2000 + internalUnits(4), 2000 + internalUnits(4), roomLevel.Elevation),
                    new XYZ(2000, 2000 + internalUnits(4), roomLevel.Elevation) };
                // The (i + 1) % 4 index closes the loop: at i = 3 the last edge runs from bp[3]
                // back to bp[0].
                for (int i = 0; i < 4; i++) boundary.Append(Line.CreateBound(bp[i], bp[(i + 1) % 4]));
                floor = Floor.Create(doc, new List<CurveLoop> { boundary }, heatedType.Id, roomLevel.Id);
                // Setting the created phase to the checked phase lets the phase-based extraction
                // include the new floor.
                floor.CreatedPhaseId = phase.Id;
                // The new floor's parameters become available only after regeneration, so this has
                // to come before the set calls that follow.
                doc.Regenerate();
                set(floor, "BIMChecker_IsHeatedFloor", true);
                set(floor, "BIMChecker_HeatingInsulationPositionExempt", false);
                set(floor, "BIMChecker_HeatingUndersideDepth", 0.05);
                set(floor, "BIMChecker_SlabTopDepth", 0.15);
                set(floor, "BIMChecker_HeatedFloorPart", "LowestIndirect");
                // Compared with RULE-0147's measurement within 1e-7 and also reported in the
                // result.
                expectedFloorRatio = 0.7058823529411764;
                if (parkingAvailable)
                {
                    set(parkingElement!, "BIMChecker_IsAttachedParking", true);
                    set(parkingElement!, "BIMChecker_IsParkingStall", true);
                    set(parkingElement!, "BIMChecker_AttachedParkingExemptionRecognized", false);
                    set(parkingElement!, "BIMChecker_IsSelfPropelledParking", true);
                    set(parkingElement!, "BIMChecker_ParkingFacilityTotalSpaces", 20);
                    set(parkingElement!, "BIMChecker_ParkingClearHeight", 2.0);
                }
                // A commit that does not return Committed stops the run; the finally block still
                // rolls back the group.
                if (binding.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(
                    "Held rule fixture commit failed");
            }
            // Extracted again after the commit so the model carries the new parameter values and
            // the heated floor.
            var model = RevitExtractor.Extract(doc, phaseName);
            // The base date is the latest EffectiveFrom among the rules, with a fixed fallback
            // used for rules that have none.
            var statementDate = package.Rules.Max(r => r.EffectiveFrom ?? new DateTime(2026, 9, 19));
            var context = new ProjectContext { BaseDate = statementDate, PermitAppliedOn = statementDate,
                PhaseName = phaseName, Domains = new List<string>(), BuildingUse = "연립주택",
                JurisdictionCode = "SEOUL", Zoning = "제2종일반주거지역", EnergyRegion = "중부2",
                GrossArea = 1500, Note = package.Note };
            var run = CheckEngine.Run(package, model, context, new MappedMeasureResolver(null));
            // Any engine error aborts the run, listing each failing rule id with its message.
            if (run.Results.Any(r => r.ExecutionState == ExecutionState.Error)) throw new InvalidOperationException(
                "Held rule execution error: " + string.Join("; ",
                    run.Results.Where(r => r.ExecutionState == ExecutionState.Error)
                        .Select(r => r.RuleId + " " + r.Message)));
            // Every Expect call appends a record before checking it, so the record in a thrown
            // message is always the case that failed.
            var cases = new JArray();
            // A null element selects the project-level row keyed "project"; otherwise it selects
            // the rows whose ElementIds contain the element. Exactly one row must match.
            void Expect(string ruleId, Element? element, Applicability applicability,
                Verdict? provisional, double? measured, string? reason = null)
            {
                var all = run.Results.Where(r => r.RuleId == ruleId && (element is null ?
                    r.SubjectKey == "project" : r.ElementIds.Contains(element.Id.Value))).ToList();
                if (all.Count != 1) throw new InvalidOperationException(
                    $"{ruleId}: expected one result, found {all.Count}");
                var r = all[0];
                // Every case requires the final verdict to be neither Pass nor Fail, so draft
                // rules run as verified may only give a provisional verdict. The provisional
                // verdict is compared only when applicability is Applies and an expected value
                // is given. A measurement counts as matching within 1e-7.
                var pass = r.Applicability == applicability && r.Verdict != Verdict.Pass && r.Verdict != Verdict.Fail &&
                    (applicability != Applicability.Applies || provisional is null || r.ProvisionalVerdict ==
                        provisional) && (measured is null || (r.Measurement?.Value is { } m &&
                        Math.Abs(m - measured.Value) < 1e-7)) && (reason is null || r.ReasonCodes.Contains(reason));
                cases.Add(new JObject { ["rule_id"] = ruleId, ["element_id"] = element?.Id.Value,
                    ["expected_applicability"] = applicability.ToString(),
                    ["expected_provisional"] = provisional?.ToString(), ["expected_measured"] = measured,
                    ["actual_applicability"] = r.Applicability.ToString(), ["actual_verdict"] = r.Verdict.ToString(),
                    ["actual_provisional"] = r.ProvisionalVerdict?.ToString(), ["actual_measured"] = r.Measurement?.Value,
                    ["reasons"] = JArray.FromObject(r.ReasonCodes), ["message"] = r.Message, ["pass"] = pass });
                if (!pass) throw new InvalidOperationException("Held rule live case differs: " +
                    cases.Last!.ToString(Newtonsoft.Json.Formatting.None));
            }
            // Measurements for hosts[0] are the values written to it: a 0.25 triangle diameter, a
            // 0.02 strike diameter and a 0.75 sill height. The pane cases expect BoundaryUncertain
            // with no provisional verdict to compare.
            Expect("RULE-0055", hosts[0], Applicability.Applies, Verdict.Pass, 0.25);
            Expect("RULE-0056", hosts[0], Applicability.Applies, Verdict.Fail, 0.02);
            Expect("RULE-0058", hosts[0], Applicability.Applies, Verdict.Pass, 0.75);
            Expect("RULE-0059", hosts[0], Applicability.Applies, null, 0.006, "BoundaryUncertain");
            Expect("RULE-0060", hosts[0], Applicability.Applies, null, 0.005, "BoundaryUncertain");
            Expect("RULE-0061", hosts[0], Applicability.Applies, null, 1, "BoundaryUncertain");
            // hosts[1] has one 0.008 pane, so the second-pane rules are expected not to apply.
            Expect("RULE-0059", hosts[1], Applicability.Applies, Verdict.Fail, 0.008);
            Expect("RULE-0060", hosts[1], Applicability.NotApplies, null, null);
            Expect("RULE-0061", hosts[1], Applicability.NotApplies, null, null);
            // hosts[1] has no sill height of its own, so the value read from this parameter is
            // expected as the measurement. Compared with 0.8, it also gives the expected
            // provisional verdict, for example 0.85 gives Fail.
            var finishFloor = UnitUtils.ConvertFromInternalUnits(
                hosts[1].get_Parameter((BuiltInParameter)(-1001361)).AsDouble(), UnitTypeId.Meters);
            Expect("RULE-0058", hosts[1], Applicability.Applies, finishFloor <= 0.8 ? Verdict.Pass : Verdict.Fail,
                finishFloor, "FinishedFloorDatumUnconfirmed");
            // hosts[2] is flagged as not a firefighter window, so each window rule must report
            // NotApplies.
            Expect("RULE-0055", hosts[2], Applicability.NotApplies, null, null);
            Expect("RULE-0056", hosts[2], Applicability.NotApplies, null, null);
            Expect("RULE-0058", hosts[2], Applicability.NotApplies, null, null);
            Expect("RULE-0059", hosts[2], Applicability.NotApplies, null, null);
            Expect("RULE-0060", hosts[2], Applicability.NotApplies, null, null);
            Expect("RULE-0061", hosts[2], Applicability.NotApplies, null, null);
            // For hosts[0] the ratio is the smaller of the set glass width and height over the
            // required ones. hosts[1] has no glass size, so its ratio uses the nominal window
            // width and height; a ratio of 1 or more is expected to Pass.
            if (hasRule0057) {
                Expect("RULE-0057", hosts[0], Applicability.Applies, Verdict.Pass, Math.Min(0.95 / FirefighterWindow.RequiredGlassWidth, 1.1 / FirefighterWindow.RequiredGlassHeight));
                var glassSizeRatio = Math.Min(nominalMeters(hosts[1], BuiltInParameter.WINDOW_WIDTH) / FirefighterWindow.RequiredGlassWidth,
                    nominalMeters(hosts[1], BuiltInParameter.WINDOW_HEIGHT) / FirefighterWindow.RequiredGlassHeight);
                Expect("RULE-0057", hosts[1], Applicability.Applies, glassSizeRatio >= 1 ? Verdict.Pass : Verdict.Fail,
                    glassSizeRatio, "GlassSizeFromNominalWindowSize");
                Expect("RULE-0057", hosts[2], Applicability.NotApplies, null, null);
            }
            // Windows other than the three hosts carry no designation and must stay Unknown. They
            // show up either as one summary row with TargetDesignationRequired that lists their
            // ids, or as one row each; with 10 extracted windows, 7 are required.
            var nonHostSkips = run.Results.Where(r => r.RuleId == "RULE-0055" && r.Applicability == Applicability.Unknown).ToList();
            var undeclaredRows = nonHostSkips.Count == 1 && nonHostSkips[0].ReasonCodes.Contains("TargetDesignationRequired");
            var undeclared = undeclaredRows ? nonHostSkips[0].ElementIds.Count : nonHostSkips.Count;
            if (undeclared != model.Windows.Count - 3) throw new InvalidOperationException(
                "Undeclared windows must remain unknown, not excluded");

            // The project-level cases check the road and site values set on project information;
            // RULE-0041 is expected not to apply.
            Expect("RULE-0008", null, Applicability.Applies, Verdict.Pass, 6, null);
            Expect("RULE-0013", null, Applicability.Applies, Verdict.Fail, 1.5, null);
            Expect("RULE-0041", null, Applicability.NotApplies, null, null);
            Expect("RULE-0042", null, Applicability.Applies, Verdict.Pass, 1.6, null);
            Expect("RULE-0082", null, Applicability.Applies, Verdict.Pass, 2.5, null);
            Expect("RULE-0084", null, Applicability.Applies, Verdict.Fail, 1.2, null);
            Expect("RULE-0147", floor, Applicability.Applies, Verdict.Pass, expectedFloorRatio, null);
            // The parking case runs only when a parking element was found; a clear height of 2.0
            // is expected to Fail.
            if (parkingAvailable)
                Expect("RULE-0324", parkingElement!, Applicability.Applies, Verdict.Fail, 2.0, null);

            // Adds a user-confirmed road width tied to a fingerprint of the project quantities and
            // phase. The context then goes through a JSON round trip before the second run, so the
            // confirmation also has to survive serialization.
            var projectInput = model.ProjectQuantities;
            context.DimensionInputs.Add(new DimensionInput {
                SubjectKey = projectInput.Key.ToString(), MeasureId = "site.road_width",
                Value = 6, Unit = "m", Reviewer = "TEST ONLY Pilot", Evidence = "시험 전용 확인값",
                SavedAtUtc = DateTime.UtcNow, Fingerprint = DimensionValues.Fingerprint(projectInput, model.Project.Phase)
            });
            var confirmedRun = CheckEngine.Run(package, model, ProjectContext.FromJson(context.ToJson()),
                new MappedMeasureResolver(null));
            // Single requires exactly one RULE-0008 row. It must Pass, and its measurement must
            // come from the confirmed input.
            var confirmed = confirmedRun.Results.Single(r => r.RuleId == "RULE-0008");
            if (confirmed.Verdict != Verdict.Pass || confirmed.Measurement?.Source !=
                MeasurementSource.UserConfirmed) throw new InvalidOperationException(
                "Confirmed road width did not yield a verdict");
            // This transaction also sits inside the group, so the dead-end flag is rolled back
            // with everything else.
            using (var u = new Transaction(doc, "TEST ONLY dead-end road"))
            {
                // 막다른 도로는 확정된 Y가 있어도 개발행위허가 판정 대상 밖이다.
                u.Start();
                doc.ProjectInformation.GetParameters("BIMChecker_RoadIsDeadEnd").Single().Set(1);
                u.Commit();
            }
            // Extracted again so the new flag is visible. The copied context still carries the
            // confirmed width, yet RULE-0008 must report NotApplies.
            var excludedExtract = RevitExtractor.Extract(doc, phaseName);
            var excludedContext = ProjectContext.FromJson(context.ToJson());
            var excludedRun = CheckEngine.Run(package, excludedExtract, excludedContext, new MappedMeasureResolver(null));
            var excluded = excludedRun.Results.Single(r => r.RuleId == "RULE-0008");
            if (excluded.Applicability != Applicability.NotApplies) throw new InvalidOperationException(
                "Dead-end road was not excluded: " + excluded.Applicability);
            // 저장된 draft 정의는 그대로는 어떤 판정도 만들지 않는다.
            var storedPackage = new RulePackage { PackageId = "TEST-ONLY-held14-stored" };
            // Rebuilt from the unmodified agenda, without overlays and with draft statuses.
            // Running it must produce no rows at all.
            storedPackage.Rules.AddRange(agenda["rules"]!.ToObject<List<RuleDefinition>>()!);
            storedPackage.Measures.AddRange(agenda["measures"]!.ToObject<List<MeasureDefinition>>()!);
            var storedDraftEngineRows = CheckEngine.Run(storedPackage, model, context,
                new MappedMeasureResolver(null)).Results.Count;
            if (storedDraftEngineRows != 0) throw new InvalidOperationException(
                "Stored draft definitions executed");
            // The hashes tie this summary to the exact definitions and overlay files that were
            // read; the counts and flags repeat what the checks above required.
            var result = new JObject { ["test_only"] = true, ["status_overridden_in_memory"] = true,
                ["definitions_sha256"] = Sha256(definitionBytes),
                ["overlay_definitions_sha256"] = overlayHashes,
                ["rules"] = package.Rules.Count, ["result_rows"] = run.Results.Count, ["cases"] = cases,
                ["case_count"] = cases.Count, ["undeclared_windows_unknown"] = undeclared,
                ["undeclared_rows_summarized"] = undeclaredRows,
                ["expected_floor_ratio"] = expectedFloorRatio, ["parking_available"] = parkingAvailable,
                ["confirmed_user_value_verdict"] = confirmed.Verdict.ToString(),
                ["dead_end_reextraction"] = excluded.Applicability.ToString(),
                ["stored_draft_rules_executed"] = storedDraftEngineRows,
                ["model_path"] = doc.PathName,
                ["limitation"] = "시험 복사본의 알려진 파라미터 대조. 법규 검수·실제 설계 모델 정답 대조가 아니다." };
            // The file is written before the finally block runs, so it remains even though every
            // model change is rolled back.
            File.WriteAllText(Path.Combine(folder, "TEST-ONLY-held14.json"), result.ToString());
            return result;
        }
        finally
        {
            // Runs after success or any exception: the shared-parameter path is restored first,
            // and then the whole transaction group is rolled back.
            doc.Application.SharedParametersFilename = originalSharedFile;
            group.RollBack();
        }
    }
}
