/*
 * Records into an ElementInfo the element and type parameters that a mapping profile refers to.
 * Capture keeps the maps whose normalized Revit category equals the element's category, loads the
 * element and then its type, and for each scope first pulls in the built-in parameters named by
 * maps, since the Parameters collection may lack them. Each parameter is then matched against the
 * maps by shared GUID, by built-in name or by display name, in that priority. Each match becomes a
 * ParameterSample, with its value converted to metric units where the spec is known.
 */
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;
using Autodesk.Revit.DB;

namespace BIMChecker.Revit.Mapping;

/// <summary>Captures the external parameters used by mapped law formulas.</summary>
internal static class ParameterScanner
{
    public static void Capture(Document document, ElementInfo info, MappingProfile profile)
    {
        var maps = profile.Maps.Where(m => MappedMeasureResolver.NormalizeCategory(m.RevitCategory) == info.Category).ToList();
        if (maps.Count == 0) return;
        var element = document.GetElement(new ElementId(info.Key.ElementId));
        if (element is null) return;
        // The element is scanned under scope "instance" and its type under scope "type"; a map
        // whose ApplyTo is "both" matches either scope.
        foreach (var (candidate, scope) in new (Element?, string)[] { (element, "instance"), (document.GetElement(element.GetTypeId()), "type") })
        {
            if (candidate is null) continue;
            var all = candidate.Parameters.Cast<Parameter>().ToList();
            // Query the explicit builtins used by the mapped law formulas, which Parameters may omit.
            var builtInById = new Dictionary<long, string>();
            // Only maps without a shared GUID are queried this way, because GUID maps are matched
            // against the ordinary parameter list.
            foreach (var map in maps.Where(m => (m.ApplyTo == scope || m.ApplyTo == "both")
                && !string.IsNullOrEmpty(m.BuiltInParam) && string.IsNullOrEmpty(m.SharedParamGuid)))
            {
                if (!Enum.TryParse<BuiltInParameter>(map.BuiltInParam, out var builtIn)) continue;
                var parameter = candidate.get_Parameter(builtIn);
                if (parameter is null) continue;
                // Any copy with the same id is removed before adding, which keeps each built-in
                // parameter in the list once.
                all.RemoveAll(p => p.Id == parameter.Id);
                all.Add(parameter);
                builtInById[parameter.Id.Value] = map.BuiltInParam!;
            }
            foreach (var parameter in all)
            {
                // The built-in name taken from the map wins. Otherwise a negative id is named
                // through the enum, and a positive id gets no built-in name.
                string? builtIn = builtInById.TryGetValue(parameter.Id.Value, out var known) ? known
                    : parameter.Id.Value < 0 ? Enum.GetName(typeof(BuiltInParameter), (int)parameter.Id.Value) : null;
                string? guid = parameter.IsShared ? parameter.GUID.ToString() : null;
                // A shared GUID, when set, decides on its own, so an unparsable GUID matches
                // nothing. Both sides use the default Guid format, so a configured GUID in upper
                // case still matches. Only maps with neither a GUID nor a built-in compare the
                // display name.
                bool relevant = maps.Any(m =>
                    (m.ApplyTo == "both" || m.ApplyTo == scope) &&
                    (!string.IsNullOrEmpty(m.SharedParamGuid)
                        ? Guid.TryParse(m.SharedParamGuid, out var configuredGuid) && guid == configuredGuid.ToString()
                        : !string.IsNullOrEmpty(m.BuiltInParam) ? m.BuiltInParam == builtIn
                            : m.ParameterName == parameter.Definition.Name));
                if (!relevant) continue;

                var sample = new ParameterSample { Name = parameter.Definition.Name, BuiltIn = builtIn, SharedGuid = guid, ApplyTo = scope };
                var spec = parameter.Definition.GetDataType();
                if (parameter.StorageType == StorageType.String)
                {
                    sample.ValueKind = "text"; sample.Text = parameter.HasValue ? parameter.AsString() : null;
                }
                else if (parameter.StorageType == StorageType.Integer)
                {
                    // Yes/no parameters are integer-stored, so they are told apart by spec and get
                    // the unit "number" instead of "ea".
                    sample.ValueKind = spec == SpecTypeId.Boolean.YesNo ? "yesno" : "integer";
                    sample.Unit = sample.ValueKind == "yesno" ? "number" : "ea";
                    if (parameter.HasValue) sample.Value = sample.RawValue = parameter.AsInteger();
                    sample.RawUnit = sample.Unit;
                }
                else if (parameter.StorageType == StorageType.Double)
                {
                    // For example, an internal length of 10 feet becomes a Value of 3.048 while
                    // RawValue keeps 10; specs with no unit here keep the raw number as Value.
                    ForgeTypeId? unit =
                        spec == SpecTypeId.Length ? UnitTypeId.Meters :
                        spec == SpecTypeId.Area ? UnitTypeId.SquareMeters :
                        spec == SpecTypeId.Volume ? UnitTypeId.CubicMeters :
                        spec == SpecTypeId.Angle ? UnitTypeId.Degrees : null;
                    sample.ValueKind =
                        spec == SpecTypeId.Length ? "length" :
                        spec == SpecTypeId.Area ? "area" :
                        spec == SpecTypeId.Volume ? "volume" :
                        spec == SpecTypeId.Angle ? "angle" : "number";
                    // Any spec not listed still produces a sample, with the unit "unsupported" and
                    // an unconverted value.
                    sample.Unit =
                        spec == SpecTypeId.Length ? "m" :
                        spec == SpecTypeId.Area ? "m2" :
                        spec == SpecTypeId.Volume ? "m3" :
                        spec == SpecTypeId.Angle ? "deg" :
                        spec == SpecTypeId.Number ? "number" : "unsupported";
                    // The raw unit keeps the spec identifier, so consumers can tell what the
                    // unconverted number means.
                    sample.RawUnit = "revit_internal:" + spec.TypeId;
                    if (parameter.HasValue)
                    {
                        sample.RawValue = parameter.AsDouble();
                        sample.Value = unit is null ? sample.RawValue : UnitUtils.ConvertFromInternalUnits(sample.RawValue.Value, unit);
                    }
                }
                else
                {
                    // Any other storage type skips the add below, so it never reaches
                    // info.Parameters.
                    sample.ValueKind = "unsupported";
                    continue; // element locator cannot be exposed as a law measure
                }
                // A parameter that matches in both scopes is added twice, once under each ApplyTo
                // value.
                info.Parameters.Add(sample);
            }
        }
    }
}
