/*
 * Builds a small test room inside a fixture document, checks the legal-measure code against it,
 * and returns the evidence as JSON. Every model change happens inside one transaction group that
 * is rolled back at the end, so the document finishes as it started. The flow is: create shared
 * parameters, walls, a floor, two ceilings at different heights, and a room. Then extract the
 * model and check the measured ceiling height, the room-use conflict, a user override that
 * survives a JSON round trip, and the openable-panel area for the open and fixed states.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Mapping;

internal static class PilotLegalMeasuresFixture
{
    public static JObject Run(Document doc, string phaseName, string folder)
    {
        string? resolveMessage = null;
        // Refuses to run on any document whose title lacks the fixture prefix, because the method
        // adds parameters and elements to the model.
        if (!doc.Title.StartsWith("basic_sample2_fixture")) throw new InvalidOperationException("Isolated fixture required");
        string shared = Path.Combine(folder, "TEST-ONLY-legal-parameters.txt");
        // Writes a shared parameter file with headers but no groups or parameters, so the group
        // created below is the only one in it.
        File.WriteAllText(shared, "# Test definitions\r\n*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\n*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
        // Remembers the application's shared parameter file so the finally block can restore it.
        string oldShared = doc.Application.SharedParametersFilename;
        // Inner transactions commit into this group, and the group's rollback in the finally block
        // undoes all of them, whether the method succeeds or fails.
        using var group = new TransactionGroup(doc, "TEST ONLY legal measurements");
        group.Start();
        try
        {
            doc.Application.SharedParametersFilename = shared;
            var defGroup = doc.Application.OpenSharedParameterFile().Groups.Create("TEST ONLY legal");
            // Single throws if the phase name is missing or appears more than once.
            var phase = doc.Phases.Cast<Phase>().Single(p => p.Name == phaseName);
            // Takes its level from the first placed room in the chosen phase; First throws if no
            // such room exists.
            var level = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).OfType<Room>().First(r => r.Area > 0 && r.get_Parameter(BuiltInParameter.ROOM_PHASE).AsElementId() == phase.Id).Level!;
            var wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().First(w => w.Kind == WallKind.Basic);
            var floorType = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().First();
            var ceilingType = new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<CeilingType>().First();
            var panel = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_CurtainWallPanels).WhereElementIsNotElementType().First();
            // New GUIDs on every run keep these definitions apart from any earlier ones.
            Guid panelGuid = Guid.NewGuid(), conflictGuid = Guid.NewGuid(), useGuid = Guid.NewGuid();
            // Builds a rectangle in feet from metre inputs, offset 1000 ft from the origin and 4 m
            // deep. For example, loop(0,4) spans X 1000 to about 1013.12 ft and Y 1000 to about
            // 1013.12 ft.
            CurveLoop loop(double x0, double x1)
            {
                XYZ[] p = { new(1000 + x0 / .3048, 1000, level.Elevation), new(1000 + x1 / .3048, 1000, level.Elevation),
                    new(1000 + x1 / .3048, 1000 + 4 / .3048, level.Elevation), new(1000 + x0 / .3048, 1000 + 4 / .3048, level.Elevation) };
                var loopValue = new CurveLoop();
                // The (i+1)%4 index joins the last corner back to the first, closing the loop.
                for (int i=0;i<4;i++) loopValue.Append(Line.CreateBound(p[i], p[(i+1)%4]));
                return loopValue;
            }
            void addParameter(Guid guid, string name, ForgeTypeId spec, BuiltInCategory category)
            {
                using var options = new ExternalDefinitionCreationOptions(name, spec) { GUID = guid };
                var definition = defGroup.Definitions.Create(options);
                var categories = doc.Application.Create.NewCategorySet();
                categories.Insert(Category.GetCategory(doc, category));
                // Insert returns false when the binding is not accepted, so the failure surfaces
                // here and not later at Set.
                if (!doc.ParameterBindings.Insert(definition, doc.Application.Create.NewInstanceBinding(categories), GroupTypeId.Data)) throw new InvalidOperationException("Fixture binding rejected");
            }
            Room room;
            using (var isolated = new Transaction(doc, "TEST ONLY stepped ceiling and opening"))
            {
                isolated.Start();
                addParameter(panelGuid, "BIMChecker_IsOpenable", SpecTypeId.Boolean.YesNo, BuiltInCategory.OST_CurtainWallPanels);
                // These two text parameters on rooms receive different values below ("Living" and
                // "Dining"), which sets up the conflicting room use the checks expect.
                addParameter(conflictGuid, "BIMChecker_RoomUse", SpecTypeId.String.Text, BuiltInCategory.OST_Rooms);
                addParameter(useGuid, "Room Use", SpecTypeId.String.Text, BuiltInCategory.OST_Rooms);
                foreach (var curve in loop(0,4))
                {
                    // 13.123359580052492 ft is 4 m, so each wall is 4 m high.
                    var wall = Wall.Create(doc, curve, wallType.Id, level.Id, 13.123359580052492, 0, false, false);
                    wall.CreatedPhaseId = phase.Id;
                }
                var floor = Floor.Create(doc, new List<CurveLoop>{ loop(0,4) }, floorType.Id, level.Id);
                floor.CreatedPhaseId = phase.Id;
                // Each ceiling covers half of the 4 m by 4 m room (2 m by 4 m, 8 m²). Because the
                // halves are equal, both the plain mean and the area-weighted mean of 2.4 m and
                // 3.2 m are 2.8 m.
                foreach (var part in new[]{(Left:0.0,Right:2.0,Height:2.4),(Left:2.0,Right:4.0,Height:3.2)})
                {
                    var ceiling = Ceiling.Create(doc, new List<CurveLoop>{ loop(part.Left, part.Right) }, ceilingType.Id, level.Id);
                    ceiling.CreatedPhaseId = phase.Id;
                    // The height parameter is in feet, so 2.4 m becomes 2.4/0.3048 ≈ 7.87 ft.
                    ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(part.Height / .3048);
                }
                // Regeneration lets the plan topology below see the new walls.
                doc.Regenerate();
                // Picks an unoccupied circuit whose interior point lies inside the 1000 to 1013.12
                // ft square that the new walls enclose.
                var circuit = doc.get_PlanTopology(level, phase).Circuits.Cast<PlanCircuit>().FirstOrDefault(c => !c.IsRoomLocated && c.GetPointInside().U > 1000 && c.GetPointInside().U < 1013.1233595800525 && c.GetPointInside().V > 1000 && c.GetPointInside().V < 1013.1233595800525)
                    ?? throw new InvalidOperationException("Test room plan circuit missing in selected phase");
                // The inner call creates an unplaced room in the phase, and the outer call places
                // it in the circuit.
                room = doc.Create.NewRoom(doc.Create.NewRoom(phase), circuit); room.Name = "TEST ONLY stepped ceiling";
                // The upper limit is the same level plus 4 m, matching the wall height.
                room.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL).Set(level.Id); room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET).Set(13.123359580052492);
                room.get_Parameter(conflictGuid).Set("Living"); room.get_Parameter(useGuid).Set("Dining"); panel.get_Parameter(panelGuid).Set(1);
                if (isolated.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Fixture commit failed");
            }

            var model = RevitExtractor.Extract(doc, phaseName);
            // When extraction drops the room, the error carries its room diagnostic codes and the
            // model diagnostics.
            var facts = model.Rooms.SingleOrDefault(r => r.Key.UniqueId == room.UniqueId)
                ?? throw new InvalidOperationException("Test room excluded: " + string.Join(";", model.RoomDiagnostics.Where(r => r.Key.UniqueId == room.UniqueId).Select(r => r.Code)) + " / " + string.Join(";", model.Diagnostics));
            var measured = RoomFinishHeightCalculator.Calculate(model, facts, .05);
            // diff stays null when no height was measured, and the check on the next line treats
            // that as failure.
            var diff = measured?.Value == null ? null : (double?)Math.Abs(measured.Value.Value - 2.8);
            if (measured == null || diff == null || diff > 1e-4) throw new InvalidOperationException("Stepped ceiling expected 2.8m: " + measured?.Value);
            // The conflict must be flagged, and no suggested target may be offered while it
            // stands.
            if (!facts.UseConflict || RoomTargetSuggestion.Suggest(facts).Item1 != null) throw new InvalidOperationException("Conflicting actual Room parameters were accepted");
            // The user height of 2.95 m differs from the measured 2.8 m, so the result can only
            // show 2.95 if the override wins.
            var input = new RoomLegalInput { RoomKey = facts.Key.ToString(), IsHabitable = true, CeilingHeight = 2.95, Confirmed = true };
            if (RoomTargetSuggestion.Resolve(facts, input).IsHabitable != true) throw new InvalidOperationException("User target did not override conflict");
            // The fingerprint is computed from the extracted model, so the saved inputs match this
            // model.
            var config = new RoomLegalInputConfiguration { DocumentId = model.Project.DocumentId, Phase = model.Project.Phase, Fingerprint = RoomLegalInputConfiguration.ComputeFingerprint(model), Reviewer = "TEST ONLY", SavedAtUtc = DateTime.UtcNow };
            config.Rooms.Add(input);
            var project = new ProjectContext { RoomLegalInputs = config };
            // Serialising and reading back makes the resolver work on inputs that went through
            // JSON.
            project = ProjectContext.FromJson(project.ToJson());
            var package = new RulePackage();
            package.Measures.Add(new MeasureDefinition { MeasureId = "room.legal_ceiling_height", Status = "verified", CanonicalUnit = "m", ValueType = "length", TargetCategory = "Rooms" });
            var context = new EvaluationContext { Model = model, Project = project, Package = package, RoomLegalInputs = project.RoomLegalInputs.Resolve(model, out resolveMessage) };
            var resolved = new MappedMeasureResolver().Resolve(new MeasureRequest { Subject = facts, MeasureId = "room.legal_ceiling_height" }, context);
            // The test uses exact equality, so the value must come through unchanged.
            if (resolved.Value != 2.95) throw new InvalidOperationException("Reopened user height did not win: " + resolved.Value);

            var panelPart = model.BuildingParts.Single(p => p.Key.UniqueId == panel.UniqueId);
            // Converts the panel's computed area from square feet to m² and takes a quarter of it.
            // For example, a 2 m² panel gives 0.5 m².
            double expected = UnitUtils.ConvertFromInternalUnits(panel.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble(), UnitTypeId.SquareMeters) * .25;
            var openingResult = PanelOpeningCalculator.Calculate(panelPart, .25);
            if (openingResult?.Value == null || Math.Abs(openingResult.Value.Value - expected) > 1e-8) throw new InvalidOperationException("Actual openable panel calculation differs");
            // Marks the panel as fixed. This commit also falls inside the group and is undone by
            // its rollback.
            using (var changed = new Transaction(doc, "TEST ONLY fixed panel")) { changed.Start(); panel.get_Parameter(panelGuid).Set(0); changed.Commit(); }
            // Extracts again so the changed parameter value is read into a new model.
            var fixedModel = RevitExtractor.Extract(doc, phaseName);
            var fixedPart = fixedModel.BuildingParts.Single(p => p.Key.UniqueId == panel.UniqueId);
            var fixedResult = PanelOpeningCalculator.Calculate(fixedPart, .25);
            if (fixedResult == null || fixedResult.Value != 0) throw new InvalidOperationException("Actual fixed panel did not yield zero");
            // The boolean flags are literals because reaching this point means every earlier check
            // passed.
            var evidence = new JObject {
                ["test_only"]=true,
                ["expected_height_m"]=2.8,["actual_height"]=JObject.FromObject(measured),["height_comparison_tolerance_m"]=1e-4,["height_difference_m"]=diff,
                ["expected_opening_m2"]=expected,["actual_opening"]=JObject.FromObject(openingResult),
                ["fixed_panel_zero"]=true,["room_use_conflict_blocked"]=true,["user_override_roundtrip"]=resolved.Value,["model_path"]=doc.PathName
            };
            // The evidence file is written before the rollback and stays on disk afterwards, as
            // does the shared parameter file.
            File.WriteAllText(Path.Combine(folder, "TEST-ONLY-legal-measures.json"), evidence.ToString());
            return evidence;
        }
        finally
        {
            // Restores the original shared parameter file before rolling back every change made
            // under the group.
            doc.Application.SharedParametersFilename = oldShared;
            group.RollBack();
        }
    }
}
