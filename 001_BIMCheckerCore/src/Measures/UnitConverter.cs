/*
 * Maps unit strings to a family and a factor into that family's base unit (metre, square metre,
 * cubic metre, ratio, degree), then converts values and derives default tolerances from those
 * factors.
 */
using System;

namespace BIMChecker.Core.Measures;

public static class UnitConverter {
    public static bool IsFinite(double value) => !(double.IsNaN(value) || double.IsInfinity(value));
    /// <summary>
    /// Input is trimmed and lower-cased; null counts as empty, which is a plain number, and unknown
    /// strings get factor 0.
    /// </summary>
    private static (string family, double factor) Describe(string unit) {
        switch ((unit ?? "").Trim().ToLowerInvariant()) {
            case "m": return ("length",1);
            case "cm": return ("length",0.01);
            case "mm": return ("length",0.001);
            case "ft": return ("length",0.3048);
            case "m²": case "m2": case "㎡": return ("area",1);
            case "cm2": case "cm²": return ("area",0.0001);
            case "mm2": case "mm²": return ("area",0.000001);
            case "ft2": case "ft²": return ("area",0.09290304);
            case "m3": case "m³": return ("volume",1);
            case "ratio": return ("ratio",1);
            case "%": return ("ratio",0.01);
            case "ea": case "개소": case "세대": case "count": case "개": case "대": case "층": return ("count",1);
            case "deg": case "°": return ("angle",1);
            case "rad": return ("angle",180/Math.PI);
            case "day": return ("duration",1);
            case "number": case "": return ("number",1);
            default: return ("unsupported",0);
        }
    }
    public static bool TryConvert(double value, string from, string to, out double converted) {
        var source=Describe(from); var target=Describe(to); converted=0;
        // Conversion goes through the base unit: 250 mm to m is 250*0.001/1 = 0.25. A family
        // mismatch, including any unsupported target, fails.
        if (!IsFinite(value) || source.family=="unsupported" || source.family!=target.family) return false;
        converted=value*source.factor/target.factor; return IsFinite(converted);
    }
    public static double DefaultTolerance(string unit) {
        // Base tolerances of 1 mm, 0.01 m² and 0.001 ratio are restated in the given unit, e.g.
        // 0.001/0.001 = 1 for mm or 0.001/0.01 = 0.1 for %; other families get zero.
        var d=Describe(unit); var tolerance=(d.family=="length"?0.001:(d.family=="area"?0.01:(d.family=="ratio"?0.001:0)));
        return d.factor==0?0:tolerance/d.factor;
    }
}
