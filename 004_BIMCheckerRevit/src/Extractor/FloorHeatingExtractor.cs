/*
 * Fills a FloorHeatingData record for a Revit floor and attaches it to the building part info.
 * Three numeric shared parameters and one part-kind parameter are read from the instance, or from
 * the floor type when the instance has no value, and are checked for storage type, unit spec and
 * agreement. The compound structure layers are then listed with thickness and conductivity in SI
 * units. Problems are added as issue codes instead of thrown, and a missing or variable structure
 * stops the layer step.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;

namespace BIMChecker.Revit.Extractor;

internal static class FloorHeatingExtractor
{
    internal static void Capture(Element element, BuildingPartInfo info)
    {
        // Any element that is not a Floor leaves info untouched.
        if (element is not Floor floor) return;
        var type = floor.FloorType;
        // The record is attached before any reading, so issues logged before an early return stay
        // on the part.
        var data = new FloorHeatingData { TypeKey = new ElementKey{DocumentId=info.Key.DocumentId,LinkPath=info.Key.LinkPath,UniqueId=type.UniqueId}.ToString() };
        info.Heating = data;
        // Returns null when the name has no valued parameter, when any copy has the wrong storage
        // or spec, or when copies are non-finite, negative or disagree beyond 1e-9 after
        // conversion. For example, copies of 0.05 and 0.05000000001 give 0.05, while 0.05 and 0.06
        // give a conflict issue and null.
        double? Number(string name, ForgeTypeId spec, ForgeTypeId unit)
        {
            var values = element.GetParameters(name).Where(p => p.HasValue).ToList();
            if (values.Count == 0) values = type.GetParameters(name).Where(p => p.HasValue).ToList();
            if (values.Count == 0) return null;
            var numbers = new List<double>();
            foreach (var parameter in values)
            {
                // A single mismatched copy rejects the whole name, because GetParameters can
                // return several parameters sharing one name.
                if (parameter.StorageType != StorageType.Double || parameter.Definition.GetDataType() != spec) { data.Issues.Add("InvalidThermalParameterUnit:" + name); return null; }
                numbers.Add(UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), unit));
            }
            if (numbers.Any(v => !UnitConverter.IsFinite(v) || v < 0 || System.Math.Abs(v - numbers[0]) > 1e-9)) { data.Issues.Add("ConflictingThermalParameter:" + name); return null; }
            return numbers[0];
        }
        data.HeatingUndersideDepthMeters = Number("BIMChecker_HeatingUndersideDepth", SpecTypeId.Length, UnitTypeId.Meters);
        data.SlabTopDepthMeters = Number("BIMChecker_SlabTopDepth", SpecTypeId.Length, UnitTypeId.Meters);
        data.RequiredUWattsPerSquareMeterKelvin = Number("BIMChecker_RequiredFloorU", SpecTypeId.HeatTransferCoefficient, UnitTypeId.WattsPerSquareMeterKelvin);
        var parts = element.GetParameters("BIMChecker_HeatedFloorPart").Where(p => p.HasValue).ToList();
        if (parts.Count == 0) parts = type.GetParameters("BIMChecker_HeatedFloorPart").Where(p => p.HasValue).ToList();
        if (parts.Count > 0)
        {
            // Non-string parameters map to null, which can never be an accepted kind. Trimming
            // before Distinct lets " Interfloor" and "Interfloor" count as one kind.
            var kinds = parts.Select(p => p.StorageType == StorageType.String ? p.AsString()?.Trim() : null).Distinct().ToList();
            if (kinds.Count != 1 || kinds[0] is not ("Interfloor" or "LowestDirect" or "LowestIndirect")) data.Issues.Add("UnknownOrConflictingHeatedFloorPart");
            else data.PartKind = kinds[0];
        }
        using var structure = type.GetCompoundStructure();
        if (structure is null) { data.Issues.Add("FloorCompoundStructureMissing"); return; }
        using var slabEditor = floor.GetSlabShapeEditor();
        // A variable layer or an enabled shape editor means one uniform layer list cannot describe
        // the section, so Layers stays empty.
        if (structure.VariableLayerIndex >= 0 || slabEditor?.IsEnabled == true) { data.Issues.Add("VariableThicknessFloorRequiresLocalThermalSections"); return; }
        foreach (var layer in structure.GetLayers())
        {
            // A layer without a material is still added with an empty key and null conductivity,
            // so the layer thicknesses stay complete.
            var material = element.Document.GetElement(layer.MaterialId) as Material;
            var asset = material is null ? null : element.Document.GetElement(material.ThermalAssetId) as PropertySetElement;
            using var thermal = asset?.GetThermalAsset();
            data.Layers.Add(new ThermalLayerData { MaterialKey = material is null ? "" : new ElementKey{DocumentId=info.Key.DocumentId,LinkPath=info.Key.LinkPath,UniqueId=material.UniqueId}.ToString(), ThicknessMeters = UnitUtils.ConvertFromInternalUnits(layer.Width, UnitTypeId.Meters), ConductivityWattsPerMeterKelvin = thermal is null ? null : UnitUtils.ConvertFromInternalUnits(thermal.ThermalConductivity, UnitTypeId.WattsPerMeterKelvin) });
        }
    }
}
