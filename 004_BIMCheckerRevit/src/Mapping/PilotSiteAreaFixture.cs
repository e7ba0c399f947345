/*
 * Checks that the extracted site.area equals the area of the document's single property line and
 * is marked Validated. It then checks that the built-in resolver computes coverage and floor-area
 * ratios as footprint and gross area over that parcel area. A user SiteArea in ProjectContext must
 * take priority, and a zero SiteArea must give no value rather than fall back to the model. Any
 * failure throws InvalidOperationException.
 */
using Autodesk.Revit.DB;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;

namespace BIMChecker.Revit.Mapping;
internal static class PilotSiteAreaFixture
{
    internal static object Verify(Document doc, BIMChecker.Core.Extract.ExtractModel model)
    {
        var lines = new FilteredElementCollector(doc).OfClass(typeof(PropertyLine)).Cast<PropertyLine>().ToList();
        if (lines.Count != 1) throw new InvalidOperationException("basic_sample2 site fixture requires one property line");
        // PROPERTY_AREA is stored in Revit internal units (square feet) and is converted to square
        // meters to compare with the extracted value.
        double reference = UnitUtils.ConvertFromInternalUnits(lines[0].get_Parameter(BuiltInParameter.PROPERTY_AREA).AsDouble(), UnitTypeId.SquareMeters);
        var m = model.ProjectQuantities.Dimensions.Single(d => d.MeasureId == "site.area");
        // The extracted site area must equal the parcel area and be marked Validated.
        if (m.Value == null || Math.Abs(m.Value!.Value - reference) > 0.00000001 || m.Quality != MeasurementQuality.Validated) throw new InvalidOperationException("PropertyLine area reference mismatch or certified automatically");
        // A minimal package declares only the two ratio measures, in the canonical unit ratio.
        RulePackage p = new() { Measures = { new MeasureDefinition { MeasureId = "building.coverage_ratio", CanonicalUnit = "ratio" }, new MeasureDefinition { MeasureId = "building.floor_area_ratio", CanonicalUnit = "ratio" } } };
        EvaluationContext c = new() { Model = model, Package = p, Project = new ProjectContext() };
        var coverage = Resolve("building.coverage_ratio", c);
        var far = Resolve("building.floor_area_ratio", c);
        double footprint = model.ProjectQuantities.Dimensions.Single(d => d.MeasureId == "building.footprint_area").Value!.Value;
        double gross = model.ProjectQuantities.Dimensions.Single(d => d.MeasureId == "building.gross_area").Value!.Value;
        // Both ratios use the parcel area as denominator; for example a footprint of 200 over a
        // parcel of 1000 must give a coverage of 0.2 within 1e-10, and both ratios must be
        // Validated.
        if (coverage.Value == null || Math.Abs(coverage.Value!.Value- footprint / reference) > 0.0000000001 || coverage.Quality != MeasurementQuality.Validated || far.Value == null || Math.Abs(far.Value!.Value - gross / reference) > 0.0000000001 || far.Quality != MeasurementQuality.Validated) throw new InvalidOperationException("Automatic parcel denominator failed ratio calculation");
        EvaluationContext user = new() { Model = model, Package = p, Project = new ProjectContext { SiteArea = 1000 } };
        var preferred = Resolve("building.coverage_ratio", user);
        // With SiteArea 1000 the denominator must be exactly 1000, whatever the parcel area is.
        if (preferred.Value == null || Math.Abs(preferred.Value!.Value - footprint / 1000) > 0.0000000001) throw new InvalidOperationException("Saved user site area did not take priority");
        EvaluationContext unsafe_ = new() { Model = model, Package = p, Project = new ProjectContext { SiteArea = 0 } };
        if (Resolve("building.coverage_ratio", unsafe_).Value != null) throw new InvalidOperationException("Invalid user site area silently fell back to model");
        // Coverage and Far are scaled by 100 to percentages.
        return new { PropertyLine = true, FullPath = true, Denominator = reference, Exact = true, Coverage = coverage.Value * 100, Far = far.Value * 100, Priority = "Estimated", Browserless = true, InvalidRejected = true };
    }
    /// <summary>
    /// A new resolver is created for each request, so no resolver state carries over between the
    /// contexts above.
    /// </summary>
    internal static Measurement Resolve(string id, EvaluationContext c) => new BuiltInMeasureResolver().Resolve(new MeasureRequest { MeasureId = id }, c);
}
