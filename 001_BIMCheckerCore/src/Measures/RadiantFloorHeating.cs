/*
 * Plain data holders describing a floor heating type with its thermal layers, heating and slab
 * depths, required U value, part kind and collected issues.
 */
namespace BIMChecker.Core.Measures;

public sealed class ThermalLayerData
{
    public string MaterialKey { get; set; } = "";
    public double ThicknessMeters { get; set; }
    public double? ConductivityWattsPerMeterKelvin { get; set; }
}

public sealed class FloorHeatingData
{
    public string TypeKey { get; set; } = "";
    public List<ThermalLayerData> Layers { get; set; } = new();
    public double? HeatingUndersideDepthMeters { get; set; }
    public double? SlabTopDepthMeters { get; set; }
    public double? RequiredUWattsPerSquareMeterKelvin { get; set; }
    public string? PartKind { get; set; }
    public List<string> Issues { get; set; } = new();
}
