/*
 * Builds a throwaway test fixture in an isolated Revit model, runs externally supplied draft
 * egress and daylight rule definitions against it, and reports whether each expected outcome
 * matched. The run rotates the project to a 30° true north and checks that the rotation against a
 * duplicated true-north plan view. It then draws a lot line, adds a short tall wall and declares
 * floor and rooftop values. Next it re-extracts the model and runs the rule engine under several
 * project contexts, checking each rule result against a value computed here from the same
 * geometry. Every model change sits inside one transaction group that is always rolled back, but
 * the JSON report is written to disk first.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using View = Autodesk.Revit.DB.View;
using Level = Autodesk.Revit.DB.Level;
using Wall = Autodesk.Revit.DB.Wall;

namespace BIMChecker.Revit.Mapping;

/// <summary>
/// HELD-7 only. Rule semantics arrive as an external draft definition file and are
/// executed in memory; the SHA256 of that file is recorded in the report. All model
/// changes made here are rolled back.
/// </summary>
internal static class PilotEgressDaylightFixture
{
    /// <summary>
    /// Path of the definitions file under the user's local application data folder; if the file is
    /// absent, Run returns a marker object instead of failing.
    /// </summary>
    internal static string DefinitionsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarneviaRevitPilot", "law-fixtures", "held7-definitions.json");
    /// <summary>
    /// Converts meters to Revit internal units (feet); fixture geometry is reasoned about in meters
    /// and converted only when handed to the API.
    /// </summary>
    private static double Feet(double meters) => UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);
    private static string Sha256(byte[] bytes)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        // Returns the digest as uppercase hex with the dashes from BitConverter stripped, so the
        // report records the exact bytes that were read.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");
    }

    public static JObject Run(Document doc, string phaseName, string folder)
    {
        // Guard so the destructive setup below can only run on a document whose title marks it as
        // the fixture copy.
        if (!doc.Title.StartsWith("basic_sample2_fixture")) throw new InvalidOperationException("Isolated fixture required");
        if (!File.Exists(DefinitionsPath)) return new JObject { ["test_only"] = true, ["not_available"] = "held7 definitions were not supplied" };
        var bytes = File.ReadAllBytes(DefinitionsPath);
        // A leading UTF-8 byte-order mark is stripped before parsing; the raw bytes are kept for
        // hashing.
        var definitions = JObject.Parse(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
        // The outer group wraps both inner transactions, so the finally block can undo everything
        // they committed.
        using var outer = new TransactionGroup(doc, "TEST ONLY egress and daylight rules");
        outer.Start();
        try
        {
            // Adds the shared parameters the fixture writes to; any conflict with existing
            // parameters aborts the run.
            var binding = LawParameterBinder.Bind(doc, new[] { "floor_egress", "site_road" }, Path.Combine(folder, "TEST-ONLY-held7-SharedParameters.txt"));
            if (binding.Conflicts.Count > 0) throw new InvalidOperationException("Parameter binding conflict: " + binding.Summary());
            // Single throws if the phase name matches no phase or more than one.
            var phase = doc.Phases.Cast<Phase>().Single(p => p.Name == phaseName);
            XYZ up;
            using (var t = new Transaction(doc, "TEST ONLY true north"))
            {
                t.Start();
                var loc = doc.ActiveProjectLocation;
                var current = loc.GetProjectPosition(XYZ.Zero);
                // Keeps the current offsets and elevation and sets only the angle to π/6 (30°),
                // rotating true north relative to project north.
                loc.SetProjectPosition(XYZ.Zero,
                    new ProjectPosition(current.EastWest, current.NorthSouth, current.Elevation, Math.PI / 6d));
                var source = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                    .First(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan && v.CanViewBeDuplicated(ViewDuplicateOption.Duplicate));
                // The view template is cleared because a template can control view settings, which
                // could stop the north setting from being applied. Setting PLAN_VIEW_NORTH to 1
                // selects true north, and Regenerate makes UpDirection reflect the change.
                var view = (ViewPlan)doc.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate)); if (view.ViewTemplateId != ElementId.InvalidElementId) view.ViewTemplateId = ElementId.InvalidElementId; view.get_Parameter(BuiltInParameter.PLAN_VIEW_NORTH)!.Set(1); doc.Regenerate();
                up = view.UpDirection;
                if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("True north fixture commit failed");
            }
            var extract = RevitExtractor.Extract(doc, phaseName);
            var baseline = BuildingFootprint.Build(extract, out string reason) ?? throw new InvalidOperationException("Baseline footprint missing: " + reason);
            // North unit vector in project coordinates: sin 30° = 0.5 and cos 30° ≈ 0.866, giving
            // (0.5, 0.866).
            double nx = Math.Sin(Math.PI / 6d), ny = Math.Cos(Math.PI / 6d);
            // The view's up direction must equal the computed north vector within 1e-6. This
            // confirms the formula used for all distances below.
            if (Math.Abs(up.X - nx) > 0.000001 || Math.Abs(up.Y - ny) > 0.000001)
                throw new InvalidOperationException($"True north differs from the True North view: view ({up.X:F6},{up.Y:F6}) formula ({nx:F6},{ny:F6})");
            var outline = baseline.Polygons;
            // Picks the footprint vertex that lies furthest north and more than 0.05 above ground,
            // so near-ground outline points do not set the reference.
            var extreme = outline.SelectMany(p => p)
                .Where(p => p.Z - baseline.GroundElevation!.Value > 0.05)
                .OrderByDescending(p => p.X * nx + p.Y * ny).First();
            // Signed northward coordinate of the lot line, 3.0 beyond the extreme point along the
            // north axis.
            double lineAt = extreme.X * nx + extreme.Y * ny + 3.0;
            // The lowest level not below grade hosts the sketch plane, the lot line and the test
            // wall.
            var groundLevel = extract.Levels.Where(l => !l.IsBelowGrade).OrderBy(l => l.Elevation).First();
            var levelElement = (Level)doc.GetElement(new ElementId(groundLevel.ElementId));
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            // The model must contain exactly one level named "Level 1" and exactly one named
            // "Level 2", or Single throws.
            var level1 = levels.Single(l => l.Name == "Level 1");
            var level2 = levels.Single(l => l.Name == "Level 2");
            using (var t = new Transaction(doc, "TEST ONLY lot line, tower and declarations"))
            {
                t.Start();
                var projectInfo = doc.ProjectInformation;
                var sketchPlane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, levelElement.Elevation)));
                var insideAnchor = new XYZ(Feet(nx * lineAt), Feet(ny * lineAt), levelElement.Elevation);
                // Direction perpendicular to north: (ny, −nx) dotted with (nx, ny) is 0.5·0.866 −
                // 0.866·0.5 = 0. The lot line and the wall therefore run east–west in true-north
                // terms.
                var slope = new XYZ(ny, -nx, 0);
                // The lot line extends 200 each way from its anchor, 400 in total, so it spans the
                // footprint.
                var line = doc.Create.NewModelCurve(Line.CreateBound(
                    insideAnchor - slope * Feet(200), insideAnchor + slope * Feet(200)), sketchPlane);
                // The lot line is linked by its UniqueId. The remaining project declarations set
                // the daylight exemption off, the above-10 m flag on and a rooftop area ratio of
                // 0.1, which RULE-0193 later expects to measure.
                projectInfo.GetParameters("BIMChecker_NorthLotLine").Single().Set(line.UniqueId);
                projectInfo.GetParameters("BIMChecker_NorthDaylightExempt").Single().Set(0);
                projectInfo.GetParameters("BIMChecker_BuildingPartAbove10m").Single().Set(1);
                projectInfo.GetParameters("BIMChecker_RooftopExcludedFromFloorCount").Single().Set(1);
                projectInfo.GetParameters("BIMChecker_RooftopOneSixthApplies").Single().Set(0);
                projectInfo.GetParameters("BIMChecker_RooftopAreaRatio").Single().Set(0.1);
                var wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().First(w => w.Kind == WallKind.Basic);
                // The wall starts 0.5 north of the extreme point, 2.5 short of the lot line, and
                // runs 3 along the line direction. At a height of 12 it is the element intended to
                // exceed the daylight height limit.
                var towerStart = new XYZ(Feet(extreme.X + nx * 0.5), Feet(extreme.Y + ny * 0.5), levelElement.Elevation);
                var tower = Wall.Create(doc, Line.CreateBound(towerStart, towerStart + slope * Feet(3)),
                    wallType.Id, levelElement.Id, Feet(12), 0, false, false);
                // The wall is assigned to the checked phase so the phase-filtered extraction
                // includes it.
                tower.CreatedPhaseId = phase.Id;
                // Only Level 1 is declared an egress floor; Level 2 gets story number 3, 6
                // households and 350 m², the same values ApplyDims supplies as dimension inputs.
                levels.Single(l => l.Name == "Level 1").GetParameters("BIMChecker_IsEgressFloor").Single().Set(1);
                level2.GetParameters("BIMChecker_IsEgressFloor").Single().Set(0);
                level2.GetParameters("BIMChecker_StoryNumber").Single().Set(3);
                level2.GetParameters("BIMChecker_FloorHouseholdCount").Single().Set(6);
                level2.GetParameters("BIMChecker_FloorHabitableArea").Single().Set(UnitUtils.ConvertToInternalUnits(350, UnitTypeId.SquareMeters));
                if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Egress and daylight fixture commit failed");
            }
            // A second extraction picks up the lot line, the wall and the declarations committed
            // above.
            var model = RevitExtractor.Extract(doc, phaseName);
            // Loads the seven stored definitions, which must all still be drafts. With reviewed
            // set, their statuses are switched to verified in memory only, and the file is not
            // rewritten.
            RulePackage LoadPackage(bool reviewed)
            {
                var package = new RulePackage { PackageId = "TEST-ONLY-held7", Note = "시험 전용: draft 정의를 메모리에서만 verified로 실행" };
                package.Rules.AddRange(definitions["rules"]!.ToObject<List<RuleDefinition>>()!);
                package.Measures.AddRange(definitions["measures"]!.ToObject<List<MeasureDefinition>>()!);
                if (package.Rules.Count != 7 || package.Rules.Any(r => r.Status != "draft")) throw new InvalidOperationException("Expected 7 stored draft definitions");
                if (reviewed)
                {
                    foreach (var rule in package.Rules) rule.Status = "verified";
                    foreach (var measure in package.Measures) measure.Status = "verified";
                }
                return package;
            }
            var package = LoadPackage(true);
            // The base date is the latest rule effective date, with a fixed fallback for rules
            // that have none.
            var baseDate = package.Rules.Max(r => r.EffectiveFrom ?? new DateTime(2026,9,19));
            var project = new ProjectContext
            {
                BaseDate = baseDate, PermitAppliedOn = baseDate,
                PhaseName = phaseName, Domains = new(), BuildingUse = "아파트", Zoning = "제2종일반주거지역",
                JurisdictionCode = "SEOUL", Note = "TEST ONLY"
            };
            var cases = new JArray();
            void ApplyDims(ProjectContext p, FloorInfo f)
            {
                // Adds reviewed dimension values for one floor. The fingerprint ties them to the
                // floor's current state in the phase.
                foreach (var (id, value, unit) in new[] {
                    ("floor.household_count", 6.0, "ea"), ("floor.habitable_area", 350.0, "m2"),
                    ("floor.story_number", 3.0, "ea") })
                    p.DimensionInputs.Add(new DimensionInput { SubjectKey = f.Key.ToString(), MeasureId = id, Value = value, Unit = unit,
                        Reviewer = "TEST ONLY Pilot", Evidence = "시험 전용 확인값", SavedAtUtc = DateTime.UtcNow,
                        Fingerprint = DimensionValues.Fingerprint(f, model.Project.Phase) });
            }
            CheckRun Run(ProjectContext p)
            {
                // The context is round-tripped through JSON so the engine gets its own copy. Any
                // rule that ends in an execution error aborts the fixture with all failing rule
                // ids.
                var checkRun = CheckEngine.Run(package, model, ProjectContext.FromJson(p.ToJson()), new MappedMeasureResolver()); if (checkRun.Results.Any(r => r.ExecutionState == ExecutionState.Error)) throw new InvalidOperationException("Execution error: " + string.Join("; ", checkRun.Results.Where(r => r.ExecutionState == ExecutionState.Error).Select(r => r.RuleId+" "+r.Message))); return checkRun;
            }
            void Case(CheckRun run, string stage, string ruleId, Element? element, Applicability applicability, Verdict? provisional, double? measured, Verdict verdict = Verdict.Undetermined)
            {
                // Exactly one result must match the rule and, when an element is given, contain
                // that element; otherwise Single throws.
                var result = run.Results.Single(r => r.RuleId == ruleId && (element == null || r.ElementIds.Contains(element.Id.Value)));
                // A case passes when applicability and verdict match. The provisional verdict is
                // compared only for an applicable rule whose verdict is Undetermined. A
                // measurement is compared within 1e-5 only when one is expected.
                bool pass = result.Applicability == applicability && result.Verdict == verdict && (applicability != Applicability.Applies || verdict != Verdict.Undetermined || result.ProvisionalVerdict == provisional) && (measured == null || (result.Measurement?.Value is double d && Math.Abs(d-measured.Value) < 0.00001));
                cases.Add(new JObject { ["stage"] = stage, ["rule_id"] = ruleId, ["element_id"] = element?.Id.Value,
                    ["expected_applicability"] = applicability.ToString(), ["expected_provisional"] = provisional?.ToString(),
                    ["expected_measured"] = measured, ["actual_applicability"] = result.Applicability.ToString(),
                    ["actual_verdict"] = result.Verdict.ToString(), ["actual_provisional"] = result.ProvisionalVerdict?.ToString(),
                    ["actual_measured"] = result.Measurement?.Value, ["reasons"] = JArray.FromObject(result.ReasonCodes),
                    ["message"] = result.Message, ["pass"] = pass });
                // The case is recorded before the throw, so the message carries the full failing
                // entry.
                if (!pass) throw new InvalidOperationException("Egress/daylight live case differs: " + cases.Last!.ToString(Formatting.None));
            }
            // Each footprint vertex above ground becomes a height h and a distance d south of the
            // lot line. The low value is the smallest d at or under the height limit. The high
            // value is the smallest d/(h/2) above it; for example, h = 12 and d = 2.5 give 2.5/6 ≈
            // 0.42.
            var footprint = BuildingFootprint.Build(model, out _); var lines = footprint!.Polygons.SelectMany(p=>p).Where(p=>p.Z-footprint.GroundElevation!.Value>.05).Select(p=>(h:p.Z-footprint.GroundElevation!.Value,d:lineAt-(p.X*nx+p.Y*ny))).ToList(); double low=lines.Where(p=>p.h<=NorthDaylight.HeightLimit).Min(p=>p.d), high=lines.Where(p=>p.h>NorthDaylight.HeightLimit).Min(p=>p.d/(p.h/2));
            // Counts only stairs whose base is Level 1 and whose top is Level 2; this becomes the
            // expected stair measurement.
            int stairs = new FilteredElementCollector(doc).OfClass(typeof(Stairs)).Cast<Stairs>().Count(s=>s.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM)!.AsElementId()==level1.Id&&s.get_Parameter(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM)!.AsElementId()==level2.Id);
            if (model.Floors.Count != levels.Count) throw new InvalidOperationException("Every level must be a review subject");
            var parametersOnly = Run(project);
            // Without dimension inputs, RULE-0034 on Level 2 must stay Unknown while still
            // reporting the stair count.
            Case(parametersOnly,"parameters only","RULE-0034",level2,Applicability.Unknown,null,stairs);
            var floor = model.Floors.Single(f => f.Key.ElementId == level2.Id.Value);
            ApplyDims(project, floor);
            var apartment = Run(project);
            // Once the dimensions are supplied, the provisional verdict expected from the stair
            // count is Pass at two or more and Fail otherwise.
            Case(apartment,"apartment","RULE-0034",level2,Applicability.Applies,stairs>=2?Verdict.Pass:Verdict.Fail,stairs);
            Case(apartment,"apartment","RULE-0034",level1,Applicability.NotApplies,null,null);
            Case(apartment,"apartment","RULE-0033",level2,Applicability.NotApplies,null,null);
            Case(apartment,"apartment","RULE-0086",null,Applicability.Applies,low>=1.5?Verdict.Pass:Verdict.Fail,low);
            Case(apartment,"apartment","RULE-0185",null,Applicability.Applies,high>=1?Verdict.Pass:Verdict.Fail,high);
            Case(apartment,"apartment","RULE-0193",null,Applicability.Applies,Verdict.Pass,0.1);
            Case(apartment,"apartment","RULE-0194",null,Applicability.Applies,null,null,Verdict.Manual);
            Case(apartment,"apartment","RULE-0535",null,Applicability.Applies,null,null,Verdict.Manual);
            // Only Level 1 and Level 2 were declared, so every other level must remain Unknown for
            // RULE-0034.
            int unknownLevels=apartment.Results.Count(r=>r.RuleId=="RULE-0034"&&r.Applicability==Applicability.Unknown); if (unknownLevels!=levels.Count-2) throw new InvalidOperationException("Undeclared levels must stay unknown: "+unknownLevels);
            // Changing the building use on a copy swaps which stair rule applies: RULE-0033 now
            // applies and RULE-0034 does not.
            var house = ProjectContext.FromJson(project.ToJson()); house.BuildingUse="다가구주택"; var houseRun=Run(house);
            Case(houseRun,"multi-household house","RULE-0033",level2,Applicability.Applies,stairs>=2?Verdict.Pass:Verdict.Fail,stairs);
            Case(houseRun,"multi-household house","RULE-0034",level2,Applicability.NotApplies,null,null);
            // Under the commercial zoning, both daylight rules must report not applicable.
            var zone = ProjectContext.FromJson(project.ToJson()); zone.Zoning="일반상업지역"; var zoneRun=Run(zone);
            Case(zoneRun,"commercial zone","RULE-0086",null,Applicability.NotApplies,null,null);
            Case(zoneRun,"commercial zone","RULE-0185",null,Applicability.NotApplies,null,null);
            // Running the definitions with their stored draft status must produce no results at
            // all.
            var run = CheckEngine.Run(LoadPackage(false), model, project, new MappedMeasureResolver());
            if (run.Results.Count != 0) throw new InvalidOperationException("Stored draft definitions executed");
            // The report records the definitions hash, all case entries, the measured north vector
            // and the expected geometric values.
            var output = new JObject { ["test_only"]=true, ["status_overridden_in_memory"]=true,
                ["definitions_sha256"]=Sha256(bytes), ["rules"]=package.Rules.Count, ["cases"]=cases, ["case_count"]=cases.Count,
                ["true_north_view"]=new JObject{["x"]=up.X,["y"]=up.Y}, ["true_north_angle_deg"]=30,
                ["expected_low_distance_m"]=low, ["expected_high_ratio"]=high,
                ["direct_stairs_level1_to_level2_in_api"]=stairs, ["levels_as_subjects"]=model.Floors.Count,
                ["parameters_added"]=binding.Added.Count,
                ["stored_draft_rules_executed"]=run.Results.Count, ["model_path"]=doc.PathName,
                ["limitation"]="시험 복사본에 그린 경계선·시험 벽체와 선언값 대조. 법규 검수·실제 대지 정답 대조가 아니다." };
            // The report is written before returning, because the finally block then rolls back
            // every model change.
            File.WriteAllText(Path.Combine(folder,"TEST-ONLY-held7.json"), output.ToString());
            return output;
        }
        finally { if (outer.HasStarted() && !outer.HasEnded()) outer.RollBack(); }
    }
}
