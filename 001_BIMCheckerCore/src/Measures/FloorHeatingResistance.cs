/*
 * Works out a ratio for a heated floor: it sums the thermal resistance (thickness divided by
 * conductivity) of the layer parts lying between the heating underside depth and the slab top
 * depth, then multiplies that sum by the required U-value. The result starts as a Missing
 * measurement with evidence filled in, and each failed check adds a reason and returns it without
 * a value. The required U-value comes from the heating assembly, or else from TableU using the
 * part kind and project energy region. NeedsProjectRegion tells callers when that table lookup
 * will be needed.
 */
using System;
using System.Linq;
using BIMChecker.Core.Extract;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Measures;

public static class FloorHeatingResistance
{
    public const string MeasureId = "floor.heating_insulation_resistance_ratio";
    public static Measurement Resolve(MeasureRequest request, EvaluationContext context)
    {
        var floor = request.Subject as BuildingPartInfo; var heating = floor?.Heating;
        var m = Measurement.Missing(MeasureId, request.Subject?.Key.ToString() ?? "project", "FloorHeatingAssemblyMissing");
        m.CalculatorId = "floor_heating_layer_resistance"; m.CalculatorVersion = "1.0"; m.Source = MeasurementSource.Geometry;
        m.Unit = "ratio"; m.SnapshotId = context.Model.SnapshotId; m.Evidence = new JObject { ["formula"] = "sum(overlap_thickness_m / conductivity_W_mK) * required_U_W_m2K" };
        // A null floor makes heating null too, so Category is only read on a real floor, and the
        // default missing reason is kept.
        if (heating == null || floor.Category != "Floors") return m;
        // The default reason is dropped here so that later reasons name the specific failure.
        m.Reasons.Clear(); m.SourceElementKeys.Add(floor.Key.ToString());
        m.Evidence["assembly"] = JObject.FromObject(heating);
        if (heating.Issues.Count > 0) { m.Reasons.AddRange(heating.Issues); return m; }
        var depth = heating.HeatingUndersideDepthMeters; var top = heating.SlabTopDepthMeters; var required = heating.RequiredUWattsPerSquareMeterKelvin;
        if (required == null && heating.PartKind != null)
        {
            // The evidence records the lookup even when it gives null, so an unknown region or
            // part still shows what was tried.
            required = TableU(heating.PartKind, context.Project.EnergyRegion);
            m.Evidence["required_u_source"] = new JObject { ["table"] = "건축물의 에너지절약설계기준 별표1", ["part"] = heating.PartKind, ["energy_region"] = context.Project.EnergyRegion, ["required_u_W_m2K"] = required };
            if (required == null) { m.Reasons.Add("EnergyRegionOrHeatedFloorPartUnknown"); return m; }
        }
        if (depth == null || top == null || required == null) { m.Reasons.Add("HeatingPositionSlabPositionOrRequiredUMissing"); return m; }
        // Depths are measured down through the layer stack from zero, and the range to integrate
        // is [depth, top].
        if (!Finite(depth.Value) || !Finite(top.Value) || !Finite(required.Value) || depth < 0 || top <= depth || required <= 0 || heating.Layers.Count == 0) { m.Reasons.Add("InvalidHeatingAssemblyRangeOrRequiredU"); return m; }
        double cursor = 0, resistance = 0; var layers = new JArray();
        foreach (var layer in heating.Layers)
        {
            if (!Finite(layer.ThicknessMeters) || layer.ThicknessMeters < 0) { m.Reasons.Add("InvalidThermalLayerThickness"); return m; }
            double next = cursor + layer.ThicknessMeters; if (!Finite(next)) { m.Reasons.Add("InvalidThermalLayerThickness"); return m; }
            // With layers 0.05 and 0.10 thick, depth 0.03 and top 0.12, the first layer overlaps
            // 0.05−0.03=0.02 and the second overlaps 0.12−0.05=0.07.
            double overlap = Math.Max(0, Math.Min(next, top.Value) - Math.Max(cursor, depth.Value));
            if (overlap > 0)
            {
                // Conductivity is only checked for layers that overlap the range, so layers
                // outside it may lack it.
                if (layer.ConductivityWattsPerMeterKelvin == null || !Finite(layer.ConductivityWattsPerMeterKelvin.Value) || layer.ConductivityWattsPerMeterKelvin <= 0) { m.Reasons.Add("ThermalConductivityMissingOrInvalid"); return m; }
                double r = overlap / layer.ConductivityWattsPerMeterKelvin.Value; resistance += r;
                layers.Add(new JObject { ["material"] = layer.MaterialKey, ["thickness_m"] = overlap, ["resistance_m2K_W"] = r });
            }
            cursor = next;
        }
        // Layers that end above the slab top leave the range only partly covered; the 1e-9
        // tolerance absorbs rounding in the summed thicknesses.
        if (top.Value > cursor + 1e-9 || !Finite(resistance * required.Value)) { m.Reasons.Add("HeatingRangeOutsideAssemblyOrNonFiniteResult"); return m; }
        // For example, a resistance of 2.0 m²K/W times a required U of 0.21 gives 0.42; even a
        // success is marked Estimated and carries an unreviewed reason.
        m.Value = resistance * required.Value; m.RawValue = m.Value; m.RawUnit = "ratio"; m.Quality = MeasurementQuality.Estimated;
        m.Reasons.Add("ThermalMaterialEvidenceAndLegalScopeUnreviewed"); m.Evidence["layers_used"] = layers; m.Evidence["resistance_m2K_W"] = resistance;
        return m;
    }
    /// <summary>
    /// Interfloor gives one fixed value in any region, and an unrecognised region gives null.
    /// </summary>
    public static double? TableU(string part, string region) => part == "Interfloor" ? 0.81 : region switch { "중부1" => RowU(0, part), "중부2" => RowU(1, part), "남부" => RowU(2, part), "제주" => RowU(3, part), _ => null };
    /// <summary>
    /// The region picks the column index; part kinds other than the two listed give null.
    /// </summary>
    private static double? RowU(int i, string p) => p == "LowestDirect" ? new[] { .15, .17, .22, .29 }[i] : p == "LowestIndirect" ? new[] { .21, .24, .31, .41 }[i] : null;
    /// <summary>
    /// True only when the table fallback would run and no valued or Conflicting result for this
    /// measure already exists on the floor.
    /// </summary>
    public static bool NeedsProjectRegion(MeasureRequest request) => request.MeasureId == MeasureId && request.Subject is BuildingPartInfo f && f.Heating != null && f.Heating.RequiredUWattsPerSquareMeterKelvin == null && f.Heating.PartKind != null && !f.Dimensions.Exists(d => d.MeasureId == MeasureId && (d.Value != null || d.Quality == MeasurementQuality.Conflicting));
    private static bool Finite(double value) => UnitConverter.IsFinite(value);
}
