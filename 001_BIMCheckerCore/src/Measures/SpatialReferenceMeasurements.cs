/*
 * Fills reference dimensions into an extracted model from its spatial snapshot: stair headroom for
 * each stair, clear width for corridor rooms, and walk distance to marked exits for each room. A
 * measure is skipped when the element already holds a meaningful entry for that id, and nothing
 * runs when the snapshot is absent or belongs to another snapshot id. Empty placeholder entries
 * with the same id are replaced rather than duplicated.
 */
using BIMChecker.Core.Extract;
using BIMChecker.Core.Spatial;
using System;
using System.Linq;

namespace BIMChecker.Core.Measures {
    public static class SpatialReferenceMeasurements {
        public static void Populate(ExtractModel model) {
            var snapshot = model.SpatialGeometry; if (snapshot == null || snapshot.SnapshotId != model.SnapshotId) return;
            foreach (var stair in model.Stairs) {
                if (Has(stair, "stair.headroom")) continue;
                var result = StairHeadroomReference.Calculate(model, stair);
                // Removing before adding keeps a single entry per measure id.
                if (result != null) { stair.Dimensions.RemoveAll(dimension => dimension.MeasureId == "stair.headroom"); stair.Dimensions.Add(result); }
            }
            foreach (var space in model.Rooms) {
                string subject = space.Key.ToString();
                if (space.Use == "복도" && !Has(space, "corridor.clear_width")) {
                    var corridor = CorridorWidthReference.Calculate(model, space);
                    if (corridor != null) { space.Dimensions.RemoveAll(dimension => dimension.MeasureId == "corridor.clear_width"); space.Dimensions.Add(corridor); }
                }
            // Walk distance is computed only when the snapshot marks at least one exit destination
            // space or exit opening, and it uses a fixed 0.15 grid.
            if (!Has(space, "stair.walk_distance") && (snapshot.Spaces.Any(candidate => candidate.IsExitDestination == true) || snapshot.Openings.Any(opening => opening.IsExit == true)))
                Add(space, "stair.walk_distance", WalkDistanceCalculator.Compute(snapshot, subject, new GridSpec { Resolution = .15 }), "명시된 피난 목적지까지 보행거리 참고값. 직통계단 자격·경로 완전성·법정 출발점 검수 필요.", model);
            }
        }
        /// <summary>
        /// An entry counts as present if it has a value, a quality other than Missing, or any
        /// reason; a bare placeholder counts as absent and may be overwritten.
        /// </summary>
        internal static bool Has(ElementInfo element, string id) => element.Dimensions.Any(d => d.MeasureId == id && (d.Value != null || d.Quality != MeasurementQuality.Missing || d.Reasons.Count > 0));
        private static void Add(ElementInfo element, string id, SpatialResult result, string note, ExtractModel model) {
            // Null, non-finite or negative results are dropped without notice, which leaves any
            // existing placeholder in place.
            if (result.Value == null || !UnitConverter.IsFinite(result.Value.Value) || result.Value < 0) return;
            var measurement = result.ToMeasurement(model.SnapshotId);
            measurement.MeasureId = id;
            // Forced to Estimated whatever quality the calculator reported, and the EstimatedValue
            // reason is added only once.
            measurement.Quality = MeasurementQuality.Estimated;
            (measurement.Evidence ??= new Newtonsoft.Json.Linq.JObject())["legal_scope_note"] = note;
            if (!measurement.Reasons.Contains("EstimatedValue")) measurement.Reasons.Add("EstimatedValue");
            element.Dimensions.RemoveAll(d => d.MeasureId == id); element.Dimensions.Add(measurement);
        }
    }
}
