/*
 * Derives a reference clear width for a room treated as a corridor from the spatial geometry that
 * belongs to the current snapshot. It gathers the passable openings that touch the room and runs
 * WidthCalculator once for every unordered pair of them. It keeps the smallest pair result as an
 * Estimated value. Each pair's outcome is written into the evidence. Missing geometry yields null.
 * Too few, too many or duplicate openings yield an early measurement that has no value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Spatial;

namespace BIMChecker.Core.Measures
{
    public static class CorridorWidthReference
    {
        public static Measurement Calculate(ExtractModel model, RoomInfo room)
        {
            var spatial = model.SpatialGeometry;
            // Geometry captured for a different snapshot would describe another model state, so it
            // is treated like absent geometry and no measurement is produced.
            if (spatial == null || spatial.SnapshotId != model.SnapshotId) return null;
            var key = room.Key.ToString();
            // Ordinal ordering by key fixes the pair order, so the evidence array and the pair
            // loop come out the same on every run.
            var openings = spatial.Openings.Where(o => o.IsPassable && (o.FromSpaceKey == key || o.ToSpaceKey == key))
                .OrderBy(o => o.Key, StringComparer.Ordinal).ToList();
            var m = new Measurement { MeasureId = "corridor.clear_width", SubjectKey = key, Unit = "m",
                SnapshotId = model.SnapshotId, Source = MeasurementSource.Geometry, Quality = MeasurementQuality.Missing, CalculatorId = "Corridor.AllOpeningPairs.Reference", CalculatorVersion = "1.0",
                SourceElementKeys = { key },
                Evidence = new JObject { ["opening_count"] = openings.Count, ["note"] = "각 출입구 쌍의 최대 병목 경로 폭 중 최소 참고값. 문 실제 유효폭·문 회전·장애물 및 법정 복도 범위 확인 필요." } };
            if (openings.Count < 2) { m.Reasons.Add("CorridorOpeningsInsufficient"); return m; }
            // The cap of 8 openings limits the work to at most 28 pair computations, because n
            // openings give n(n-1)/2 pairs.
            if (openings.Count > 8) { m.Reasons.Add("CorridorRouteCalculationLimit"); return m; }
            // Two openings with the same key would make the pairs ambiguous, so the result is
            // marked Conflicting rather than Missing.
            if (openings.Select(o => o.Key).Distinct(StringComparer.Ordinal).Count() != openings.Count) { m.Quality = MeasurementQuality.Conflicting; m.Reasons.Add("CorridorOpeningIdentityConflict"); return m; }
            var pairs = new JArray(); var ms = new List<Measurement>(); var incomplete = false;
            for (int i = 0; i < openings.Count; i++) for (int j = i + 1; j < openings.Count; j++)
            {
                var pm = WidthCalculator.Compute(spatial, key, openings[i].Key, openings[j].Key, new GridSpec { Resolution = 0.15 }, true).ToMeasurement(model.SnapshotId);
                // A pair counts as complete only if its value is finite, not negative and neither
                // Missing nor Conflicting. One incomplete pair makes the whole result incomplete.
                ms.Add(pm); var complete = pm.Value != null && UnitConverter.IsFinite(pm.Value.Value) && pm.Value >= 0 && pm.Quality != MeasurementQuality.Missing && pm.Quality != MeasurementQuality.Conflicting; incomplete |= !complete;
                pairs.Add(new JObject { ["from"] = openings[i].Key, ["to"] = openings[j].Key, ["value_m"] = pm.Value, ["quality"] = pm.Quality.ToString(), ["reasons"] = JArray.FromObject(pm.Reasons), ["evidence"] = pm.Evidence });
            }
            m.Evidence["pairs"] = pairs; m.Evidence["pair_count"] = pairs.Count;
            // The source keys are the union of every pair's sources plus the room key, without
            // duplicates and sorted ordinally.
            m.SourceElementKeys = ms.SelectMany(x => x.SourceElementKeys).Append(key).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToList();
            if (incomplete) { m.Reasons.Add("CorridorRouteIncomplete"); return m; }
            // The result is the narrowest pair. For example, pair widths 1.2, 0.9 and 1.5 give
            // 0.9. Each bound is also a minimum, and the value stands in for a bound that a pair
            // lacks.
            m.Value = ms.Min(x => x.Value!.Value); m.Quality = MeasurementQuality.Estimated; m.LowerBound = ms.Min(x => x.LowerBound ?? x.Value!.Value); m.UpperBound = ms.Min(x => x.UpperBound ?? x.Value!.Value);
            m.Reasons.Add("CorridorRoutesAndFinishUnconfirmed"); return m;
        }
    }
}
