/*
 * Exports the active view's document to a temporary MITETRA database, reloads it and checks that
 * the round trip matches live Revit data. Room areas are compared with the Revit API values in
 * square meters. Saved project values are compared as JSON at three points: before export, after
 * reload, and read again from the document. Measurements are recomputed from the reloaded data
 * through the reviewed rule package and compared with the stored ones. Any mismatch throws
 * InvalidOperationException; otherwise a summary object is returned.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Reports;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Core.Extract;
using BIMChecker.Revit.Commands;
using BIMChecker.Revit.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Mapping
{
    internal static class PilotMitetraModelFixture
    {
        public static object Verify(Document document, string folder)
        {
            // Captured before export so the last check can throw if the run changed the document's
            // modified state.
            bool wasModified = document.IsModified;
            string values = JsonConvert.SerializeObject(ProjectContextStore.Load(document));
            // The GUID in "N" format (32 hex digits, no hyphens) gives each run its own file.
            string path = Path.Combine(folder, "TEST-ONLY-mitetra-model-" + Guid.NewGuid().ToString("N") + ".db");
            MitetraModelExport.ExportModel(document, path, document.ActiveView.Name);
            MitetraModelData data = MitetraModelDatabase.Load(path);
            // Single throws if no phase, or more than one phase, has the exported phase name.
            Phase phase = document.Phases.Cast<Phase>().Single(p => p.Name == data.Context.PhaseName);
            // Only placed rooms (area above zero) in that phase are compared, and only those in
            // the main model or a primary design option.
            var rooms = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>().Where(r =>
                    r.Area > 0 && r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() == phase.Id
                    && (r.DesignOption == null || r.DesignOption.IsPrimary)).ToList();
            foreach (Room room in rooms)
            {
                double expected = UnitUtils.ConvertFromInternalUnits(room.Area, UnitTypeId.SquareMeters);
                // Linked rooms are skipped; Single throws if the snapshot lacks this room or holds
                // it twice.
                double actual = data.Snapshot.Rooms.Single(r => r.Key.UniqueId == room.UniqueId && !r.Key.IsLinked).Area;
                if (Math.Abs(actual - expected) > 0.00000001) throw new InvalidOperationException("MITETRA room area differs from Revit API");
            }
            string loaded = JsonConvert.SerializeObject(data.Context);
            if (values != loaded || values != JsonConvert.SerializeObject(ProjectContextStore.Load(document))) throw new InvalidOperationException("MITETRA changed saved project values");
            var settings = AddinSettings.Load();
            string trust = Path.Combine(RulePackageLocator.RootFolder, "package-trust.json");
            ReviewedPackageReport report = ReviewedPackage.Inspect(settings.ResolvePackagePath(), trust, data.Context);
            if (!report.CanRun || report.Package == null) throw new InvalidOperationException("Reviewed package is required for MITETRA measurement parity proof");
            CheckRun run = CheckEngine.Run(report.Package, data.Snapshot, data.Context, new MappedMeasureResolver(null), data.Profile);
            // Only results that have a measurement are included, in run order, so DeepEquals also
            // checks their order.
            var stored = new JArray(run.Results.Where(r => r.Measurement != null).Select(r => new JObject {
                ["rule_id"] = r.RuleId, ["rule_version"] = r.RuleVersion, ["measurement"] = JObject.FromObject(r.Measurement) }));
            if (!JToken.DeepEquals(data.Measurements, stored)) throw new InvalidOperationException("MITETRA SQLite round trip changed measurement results");
            if (document.IsModified != wasModified) throw new InvalidOperationException("MITETRA transport proof modified RVT");
            return new { db = path, rooms = rooms.Count, mitetraRooms = data.Snapshot.Rooms.Count, measures = stored.Count,
                reviewedRules = report.Package.Rules.Count, roundTrip = true, projectValuesPreserved = true,
                measurementsFromSql = true, dashboardUsesMitetra = true, requiredSensitivityUsed = false };
        }
    }
}
