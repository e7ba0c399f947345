/*
 * Builds a known test room in new projects created from two standard Korean Revit templates and
 * checks extraction, measurement and stored user settings against it. For each template it creates
 * a project, saves it into folder as a test-only RVT, and confirms the model starts with no rooms.
 * It then adds a 4 m square room with walls, floor and a 2.8 m ceiling, and checks the automatic
 * ceiling height. It also stores user-confirmed legal inputs, then saves, closes and reopens the
 * file to check that the settings roundtrip and that user values outrank measured ones. SHA-256
 * hashes taken before and after prove the template file itself is unchanged. A missing template is
 * recorded as not_available. Any failed check throws out of the whole run, and on success the
 * results are also written to an evidence JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using BIMChecker.Revit.Storage;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.UI;

namespace BIMChecker.Revit.Mapping;

/// <summary>Known-room oracle on saved copies of standard Revit templates.</summary>
internal static class PilotTemplateFixture
{
    public static JArray Run(UIApplication app, string folder)
    {
        // Assigned by Resolve further down; it is declared outside the loop only because it is an
        // out target.
        string warning = null;
        var results = new JArray();
        // The folder path takes its version segment from the running Revit's VersionNumber.
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "RVT " + app.Application.VersionNumber, "Templates", "Korean");
        foreach (var name in new[] { "DefaultKORKOR", "Construction-DefaultKORKOR" })
        {
            string template = Path.Combine(directory, name + ".rte");
            // A missing template is recorded as a non-passing entry and skipped, without throwing.
            if (!File.Exists(template)) { results.Add(new JObject { ["template"] = template, ["status"] = "not_available", ["passed"] = false }); continue; }
            string before = Sha(template);
            Document copy = null;
            try
            {
                // A new project is created from the template rather than opening the template
                // itself; the hash check later confirms the .rte is untouched.
                copy = app.Application.NewProjectDocument(template);
                string path = Path.Combine(folder, "TEST-ONLY-template-" + name + ".rvt");
                // With overwriting disabled, a file left in folder by an earlier run makes SaveAs
                // fail rather than be replaced.
                copy.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = false });
                // Everything created below is tied to this last phase, and extraction uses the
                // same phase name.
                var phase = copy.Phases.Cast<Phase>().Last(); string phaseName = phase.Name;
                var empty = RevitExtractor.Extract(copy, phaseName);
                // Starting from zero rooms guarantees that the later Rooms.Single() finds exactly
                // the room created here.
                if (empty.Rooms.Count != 0) throw new InvalidOperationException("Expected an empty standard template: " + name);
                Level level = new FilteredElementCollector(copy).OfClass(typeof(Level)).Cast<Level>().OrderBy(x => x.Elevation).First();
                WallType wallType = new FilteredElementCollector(copy).OfClass(typeof(WallType)).Cast<WallType>().Where(x => x.Kind == WallKind.Basic).First();
                FloorType floorType = new FilteredElementCollector(copy).OfClass(typeof(FloorType)).Cast<FloorType>().First();
                CeilingType ceilingType = new FilteredElementCollector(copy).OfClass(typeof(CeilingType)).Cast<CeilingType>().First();
                int windowTypes = new FilteredElementCollector(copy).OfCategory(BuiltInCategory.OST_Windows).WhereElementIsElementType().GetElementCount();
                // 4 m expressed in feet (about 13.12 ft); it is used as the square's side, the
                // wall height and the room's upper offset.
                double side = 4 / 0.3048;
                XYZ[] p = { new(0,0,level.Elevation), new(side,0,level.Elevation), new(side,side,level.Elevation), new(0,side,level.Elevation) };
                CurveLoop loop = new();
                // The (i + 1) % 4 index closes the loop: when i = 3 the last segment runs from
                // p[3] back to p[0].
                for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
                using (Transaction t = new(copy, "TEST ONLY known room geometry"))
                {
                    t.Start();
                    var viewType = new FilteredElementCollector(copy).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(x => x.ViewFamily == ViewFamily.FloorPlan);
                    var view = ViewPlan.Create(copy, viewType.Id, level.Id); view.Name = "TEST ONLY room measurement";
                    view.get_Parameter(BuiltInParameter.VIEW_PHASE).Set(phase.Id);
                    foreach (Curve c in loop) Wall.Create(copy, c, wallType.Id, level.Id, side, 0, false, false).CreatedPhaseId = phase.Id;
                    Floor.Create(copy, new List<CurveLoop> { loop }, floorType.Id, level.Id).CreatedPhaseId = phase.Id;
                    var ceiling = Ceiling.Create(copy, new List<CurveLoop> { loop }, ceilingType.Id, level.Id); ceiling.CreatedPhaseId = phase.Id;
                    // Sets the ceiling to 2.8 m above the level, which is the known value the
                    // calculator must return.
                    ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(2.8 / 0.3048);
                    // Regeneration is needed so that the plan topology read next includes the new
                    // walls.
                    copy.Regenerate();
                    // Picks the one unroomed circuit whose interior point lies strictly inside the
                    // square; zero or several matches make Single throw.
                    var circuit = copy.get_PlanTopology(level, phase).Circuits.Cast<PlanCircuit>().Single(c => !c.IsRoomLocated && c.GetPointInside().U > 0 && c.GetPointInside().U < side && c.GetPointInside().V > 0 && c.GetPointInside().V < side);
                    var unplacedRoom = copy.Create.NewRoom(phase);
                    // Creates an unplaced room in the phase, then places it in the chosen circuit.
                    var room = copy.Create.NewRoom(unplacedRoom, circuit); room.Name = "TEST ONLY Bedroom";
                    room.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL).Set(level.Id);
                    // Upper limit is the same level plus side, so the room is 4 m tall.
                    room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET).Set(side);
                    if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Template fixture transaction failed");
                }
                var model = RevitExtractor.Extract(copy, phaseName);
                var roomInfo = model.Rooms.Single();
                var calc = RoomLegalAutomatic.Calculate(model, roomInfo, "room.legal_ceiling_height", 25, null);
                // The result must come from the area-weighted finish-face reference calculator and
                // equal 2.8 m within 1e-4.
                if (calc?.CalculatorId != "Room.FinishFaces.AreaWeighted.Reference" || calc.Value is null || Math.Abs(calc.Value.Value - 2.8) > 1e-4) throw new InvalidOperationException("Template known ceiling differs: " + name + " / " + calc?.Value);
                // Only window types exist and no instances were placed, so daylight and
                // ventilation must stay unmeasured (null).
                if (RoomLegalAutomatic.Calculate(model, roomInfo, "room.legal_daylight_ratio", 25, null) is not null || RoomLegalAutomatic.Calculate(model, roomInfo, "room.legal_ventilation_ratio", 25, null) is not null) throw new InvalidOperationException("Template family types became fictitious Room opening measurements");
                // The fingerprint is taken from this extracted model, so Resolve after reopening
                // succeeds only if the extracted model still matches it. The percentages 12.5 and
                // 6.25 must come back later as 0.125 and 0.0625.
                var input = new RoomLegalInputConfiguration { DocumentId = model.Project.DocumentId, Phase = phaseName, Fingerprint = RoomLegalInputConfiguration.ComputeFingerprint(model), Reviewer = "TEST ONLY", SavedAtUtc = DateTime.UtcNow, Rooms = { new RoomLegalInput { RoomKey = roomInfo.Key.ToString(), Confirmed = true, IsHabitable = true, IsDaylightRequired = true, IsVentilationRequired = true, CeilingHeight = 2.95, DaylightPercent = 12.5, VentilationPercent = 6.25 } } };
                var saved = new ProjectContext { PhaseName = phaseName, Note = "TEST ONLY - no legal approval", RoomLegalInputs = input };
                if (!ProjectContextStore.Save(copy, saved)) throw new InvalidOperationException("Template test settings storage failed");
                // The reference JSON is read back from storage rather than taken from the
                // in-memory object, so the reopened comparison is storage against storage.
                string savedJson = ProjectContextStore.Load(copy).ToJson();
                // Clearing copy after closing stops the finally block from closing it again; copy
                // then holds the reopened document, which finally closes.
                copy.Save(); copy.Close(false); copy = null;
                copy = app.Application.OpenDocumentFile(path);
                var reopened = ProjectContextStore.Load(copy);
                if (reopened.ToJson() != savedJson) throw new InvalidOperationException("Template saved RVT settings roundtrip differs");
                model = RevitExtractor.Extract(copy, phaseName);
                roomInfo = model.Rooms.Single();
                // A non-null warning means the saved inputs need user recheck; the saved
                // fingerprint must still match the reopened model.
                var inputs = reopened.RoomLegalInputs.Resolve(model, out warning);
                if (warning != null || inputs.Count != 1) throw new InvalidOperationException("Template saved inputs need unexpected recheck: " + warning);
                var package = new RulePackage();
                string[] measures = { "room.legal_ceiling_height", "room.legal_daylight_ratio", "room.legal_ventilation_ratio" };
                // Marks all three measures as verified Room measures; the ceiling height is in
                // metres and the two ratios are plain numbers.
                foreach (string id in measures) package.Measures.Add(new MeasureDefinition { MeasureId = id, Status = "verified", TargetCategory = "Rooms", CanonicalUnit = id == "room.legal_ceiling_height" ? "m" : "number", ValueType = id == "room.legal_ceiling_height" ? "length" : "number" });
                var ctx = new EvaluationContext { Model = model, Project = reopened, Package = package, RoomLegalInputs = inputs };
                JArray userValues = new();
                for (int i = 0; i < measures.Length; i++)
                {
                    var m = new MappedMeasureResolver().Resolve(new MeasureRequest { Subject = roomInfo, MeasureId = measures[i] }, ctx);
                    double expected = new[] { 2.95, .125, .0625 }[i];
                    // Exact equality is used, and the source must be UserConfirmed, proving user
                    // input beats the measured 2.8 m.
                    if (m.Value != expected || m.Source != MeasurementSource.UserConfirmed) throw new InvalidOperationException("Template user value lost priority: " + measures[i]);
                    userValues.Add(new JObject { ["measure"] = measures[i], ["expected"] = expected, ["actual"] = m.Value, ["source"] = m.Source.ToString() });
                }
                // The template is hashed again only after every other check has passed.
                if (Sha(template) != before) throw new InvalidOperationException("Source template changed");
                results.Add(new JObject { ["test_only"] = true, ["template"] = template, ["template_sha256"] = before, ["template_unchanged"] = true, ["model_path"] = path, ["phase"] = phaseName, ["empty_room_count"] = empty.Rooms.Count, ["loaded_window_types"] = windowTypes, ["known_room_count"] = model.Rooms.Count, ["expected_height_m"] = 2.8, ["actual_height_m"] = calc.Value.Value, ["no_opening_value_without_instances"] = true, ["saved_reopened"] = true, ["user_values"] = userValues, ["passed"] = true });
            }
            finally { if (copy?.IsValidObject == true) copy.Close(false); }
        }
        // Writes the evidence file even when every template is not_available, replacing any
        // previous file.
        File.WriteAllText(Path.Combine(folder, "TEST-ONLY-template-evidence.json"), results.ToString());
        return results;
    }

    /// <summary>
    /// Returns the file's SHA-256 as 64 uppercase hex characters with the dashes from BitConverter
    /// removed.
    /// </summary>
    static string Sha(string path) { using var h = System.Security.Cryptography.SHA256.Create(); return BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(path))).Replace("-", ""); }
}
