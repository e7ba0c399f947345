/*
 * Serves two pilot entry points that each take a JSON argument string and return a JSON string.
 * ContextFromPilot either returns the stored project context with its fingerprint and the
 * document's phase names, or applies one patch to it: project conditions or a curtain wall panel
 * opening assumption. Before applying, it checks the document path and the expected fingerprint.
 * Unless dry_run is explicitly false it only previews; a committed patch is saved, read back,
 * compared, and logged as a history file under the rule package root. SnapshotFromPilot extracts
 * model facts for a named phase, checks host room areas and door widths against values read
 * straight from the Revit API, writes both to a new evidence folder, and fails if the document's
 * modified flag changed.
 */
using System;
using System.IO;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using BIMChecker.Revit.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Commands;

public static class LawWorkflow
{
    /// <summary>
    /// Callers work in two steps: a call without a patch returns context_hash, which the next call
    /// must send back as expected_context_hash, together with document_path, when it carries a
    /// patch.
    /// </summary>
    public static string ContextFromPilot(Autodesk.Revit.UI.UIApplication app, string arguments)
    {
        var request = JObject.Parse(arguments);
        var doc = app.ActiveUIDocument.Document;
        if (doc.IsFamilyDocument) throw new InvalidOperationException("RVT 프로젝트가 필요합니다.");
        var context = ProjectContextStore.Load(doc);
        var phases = doc.Phases.Cast<Autodesk.Revit.DB.Phase>().Select(p => p.Name).ToList();
        var fingerprint = ConfirmedProjectPatch.Fingerprint(context);
        var patch = request["patch"] as JObject;
        var panelPatch = request["panel_opening"] as JObject;
        // A missing or null dry_run counts as true, so only an explicit false saves anything.
        var dryRun = (bool?)request["dry_run"] ?? true;
        // The two patch kinds are exclusive; sending neither is the read-only query and returns
        // before any path or hash check.
        if (patch != null && panelPatch != null)
            throw new ArgumentException("프로젝트 조건과 커튼월 지정은 각각 적용하세요.");
        if (patch == null && panelPatch == null)
            return JsonConvert.SerializeObject(new
            {
                document = doc.PathName,
                context,
                context_hash = fingerprint,
                phases
            });
        // The comparison ignores case, and a missing document_path never matches a saved
        // document's path.
        if (!string.Equals((string)request["document_path"], doc.PathName, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("명시한 도면 경로가 활성 문서와 다릅니다.");
        // A context that changed after the caller read it is rejected, so a patch is never applied
        // on top of settings the caller has not seen.
        if ((string)request["expected_context_hash"] != fingerprint)
            throw new InvalidOperationException("프로젝트 설정이 변경되었습니다. 다시 읽어 주세요.");
        ProjectContext updated;
        object panelPreview = null;
        if (panelPatch != null)
        {
            // The panel path extracts facts for the stored phase, so that phase must be set and
            // still exist in the document.
            if (string.IsNullOrWhiteSpace(context.PhaseName) || !phases.Contains(context.PhaseName))
                throw new ArgumentException("저장된 검토 공정을 확인하세요.");
            var fact = RevitExtractor.Extract(doc, context.PhaseName);
            updated = ConfirmedPanelOpeningPatch.Apply(
                context, fact, panelPatch, Environment.UserName);
            // The panel openings are resolved against the freshly extracted facts; a resolution
            // error aborts before any preview or save.
            var panels = updated.RoomLegalInputs.ResolvePanelOpenings(
                fact, out var panelError);
            if (panelError != null) throw new InvalidOperationException(panelError);
            // Single throws when room_key matches no extracted room or more than one.
            var room = fact.Rooms.Single(r => r.Key.ToString() == (string)panelPatch["room_key"]);
            // The preview covers only the ventilation ratio, using the updated default openable
            // percent. A null result leaves value, quality and evidence null.
            var preview = RoomLegalAutomatic.Calculate(
                fact, room, "room.legal_ventilation_ratio",
                updated.RoomLegalInputs.DefaultOpenablePercent, panels);
            panelPreview = new
            {
                room = room.Name,
                value = preview?.Value,
                quality = preview?.Quality.ToString(),
                fixed_panel_count = ((JArray)panelPatch["panel_keys"]).Count,
                fixed_percent = updated.RoomLegalInputs.DefaultOpenablePercent,
                evidence = preview?.Evidence
            };
        }
        else
        {
            // Exactly one patch is present at this point, so patch is non-null here.
            updated = ConfirmedProjectPatch.Apply(context, patch!, phases);
        }
        string historyPath = null;
        if (!dryRun)
        {
            // 저장 실패를 건너뛰지 않는다. 재조회까지 일치해야 결과 저장으로 넘어간다.
            if (!ProjectContextStore.Save(doc, updated))
                throw new InvalidOperationException("RVT 내부 설정 저장 실패. 검토 실행을 진행하지 않습니다.");
            // Reading back and comparing the JSON catches a save that reports success but stores
            // different content.
            if (ProjectContextStore.Load(doc).ToJson() != updated.ToJson())
                throw new InvalidOperationException("프로젝트 설정 재조회 불일치");
            var historyFolder = Path.Combine(RulePackageLocator.RootFolder, "condition-history");
            Directory.CreateDirectory(historyFolder);
            // A GUID in "N" format makes a 32-hex-digit file name, so each commit writes a new
            // history file and none is overwritten.
            historyPath = Path.Combine(historyFolder, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(historyPath, JsonConvert.SerializeObject(new
            {
                document = doc.PathName,
                previous = context,
                applied = updated,
                patch,
                panel_opening = panelPatch,
                source = panelPatch != null
                    ? "explicit_user_panel_opening_assumption"
                    : "explicit_user_conditions",
                timestamp = DateTimeOffset.Now
            }, Formatting.Indented));
        }
        // After a committed run, applied_hash is the fingerprint of the context that was saved and
        // read back.
        return JsonConvert.SerializeObject(new
        {
            success = true,
            dry_run = dryRun,
            document = doc.PathName,
            applied = updated,
            applied_hash = ConfirmedProjectPatch.Fingerprint(updated),
            history_path = historyPath,
            execution_completed = !dryRun
            ,
            panel_preview = panelPreview
        });
    }

    // Pilot은 검토 판단을 만들지 않고 Revit가 공급한 읽기 전용 모델 증거를 보관한다.
    public static string SnapshotFromPilot(Autodesk.Revit.UI.UIApplication app, string arguments)
    {
        var request = JObject.Parse(arguments);
        var doc = app.ActiveUIDocument.Document;
        var phase = (string)request["phase"] ?? throw new ArgumentException("정확한 공정 이름이 필요합니다.");
        // The flag is recorded before extraction so that the end of the method can prove the
        // snapshot left the document's modified state as it was.
        var wasModified = doc.IsModified;
        var fact = RevitExtractor.Extract(doc, phase);
        var references = new JArray();
        // Only host rooms are compared, because the lookup uses this document's GetElement.
        foreach (var room in fact.Rooms.Where(r => !r.Key.IsLinked))
        {
            var element = (Autodesk.Revit.DB.Architecture.Room)doc.GetElement(room.Key.UniqueId);
            // Revit returns the area in internal units, and it is converted to square metres to
            // compare with the extracted value. The 1e-9 tolerance demands a practically exact
            // match.
            var apiArea = Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(
                element.Area, Autodesk.Revit.DB.UnitTypeId.SquareMeters);
            references.Add(new JObject
            {
                ["key"] = room.Key.ToString(),
                ["measure"] = "room.area",
                ["api_value"] = apiArea,
                ["extracted_value"] = room.Area,
                ["matches"] = Math.Abs(apiArea - room.Area) < 1e-9
            });
        }
        foreach (var door in fact.Doors.Where(d => !d.Key.IsLinked))
        {
            var instance = (Autodesk.Revit.DB.FamilyInstance)doc.GetElement(door.Key.UniqueId);
            // The candidates are tried in order: instance DOOR_WIDTH, type DOOR_WIDTH, instance
            // FAMILY_WIDTH_PARAM, then type FAMILY_WIDTH_PARAM. The first one with a value stored
            // as a double wins.
            var parameter = new[]
            {
                instance.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.DOOR_WIDTH),
                instance.Symbol.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.DOOR_WIDTH),
                instance.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_WIDTH_PARAM),
                instance.Symbol.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_WIDTH_PARAM)
            }.FirstOrDefault(candidate =>
                candidate?.HasValue == true && candidate.StorageType == Autodesk.Revit.DB.StorageType.Double);
            // When no candidate qualifies, apiWidth is null and the row matches only if the
            // extracted width is 0.
            double? apiWidth = parameter?.HasValue == true
                ? Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(
                    parameter.AsDouble(), Autodesk.Revit.DB.UnitTypeId.Meters)
                : null;
            // Example: an API width of 0.90004 m against an extracted 0.9 m differs by 4e-5, which
            // is within 5.01e-5, so the row matches.
            references.Add(new JObject
            {
                ["key"] = door.Key.ToString(),
                ["measure"] = "door.nominal_width",
                ["api_value"] = apiWidth,
                ["tolerance_m"] = 5.01e-5,
                ["extracted_value"] = door.Width,
                ["matches"] = apiWidth.HasValue
                    ? Math.Abs(apiWidth.Value - door.Width) <= 5.01e-5
                    : door.Width == 0
            });
        }
        // Each snapshot gets its own GUID folder, so earlier evidence packages are kept.
        var packageFolder = Path.Combine(RulePackageLocator.RootFolder, "model-evidence", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(packageFolder);
        var snapshotPath = Path.Combine(packageFolder, "snapshot.json");
        File.WriteAllText(snapshotPath, JsonConvert.SerializeObject(fact, Formatting.Indented));
        var referencePath = Path.Combine(packageFolder, "references.json");
        File.WriteAllText(referencePath, references.ToString());
        // All returns true on an empty array, so a model with no host rooms or doors reports
        // verified.
        var referencesVerified = references.All(r => (bool)r["matches"]);
        // This check runs after both files are written, so they remain on disk even when it
        // throws.
        if (doc.IsModified != wasModified) throw new InvalidOperationException("읽기 전용 검증이 문서 변경 상태를 바꿨습니다.");
        return JsonConvert.SerializeObject(new
        {
            document = doc.PathName,
            phase,
            snapshot_id = fact.SnapshotId,
            snapshot_path = snapshotPath,
            references_path = referencePath,
            references_verified = referencesVerified,
            room_reference_count = references.Count,
            story_count = fact.SpatialGeometry?.Spaces.Count,
            overhead_count = fact.SpatialGeometry?.Overheads.Count,
            opening_count = fact.SpatialGeometry?.Openings.Count,
            extraction_diagnostics = fact.Diagnostics,
            spatial_diagnostics = fact.SpatialGeometry?.Diagnostics,
            document_modified = doc.IsModified,
            execution_completed = false
        });
    }
}
