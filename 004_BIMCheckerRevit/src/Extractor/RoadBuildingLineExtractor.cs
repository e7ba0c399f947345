/*
 * Reads road building-line inputs from project information parameters: a datum curve and a
 * site-side ray given as element unique ids, a required width, and an opposite-side-fixed flag.
 * Results land in RoadBuildingLineData on the project quantities, with an issue code for each
 * missing, conflicting or invalid input. Coordinates and width are converted from internal units
 * to meters.
 */
using Autodesk.Revit.DB;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using System.Linq;

namespace BIMChecker.Revit.Extractor;

internal static class RoadBuildingLineExtractor
{
    internal static void Capture(Document document, ExtractModel model)
    {
        var project = model.ProjectQuantities;
        if (project is null) return;
        var data = new RoadBuildingLineData();
        var datumParameter = Parameter(document, "BIMChecker_RoadDatumCurve", data);
        var rayParameter = Parameter(document, "BIMChecker_RoadSiteSideRay", data);
        // With neither curve parameter present and no conflict, the project gets no road data.
        // Once either is present, the data is attached before validation so its issues are
        // reported.
        if (datumParameter is null && rayParameter is null && data.Issues.Count == 0) return;
        project.RoadBuildingLine = data;
        var datum = Curve(document, datumParameter, project, data);
        var ray = Curve(document, rayParameter, project, data);
        // Both curves must resolve and must be different elements; one id used for both counts as
        // missing.
        if (datum is null || ray is null || datum.Id == ray.Id)
        {
            data.Issues.Add("RoadDatumAndSiteSideRayRequired");
            return;
        }
        // The datum uses both endpoints. The ray supplies only its second endpoint, so the
        // direction it was drawn in decides the site-side point.
        data.DatumStart = Point(datum.GeometryCurve.GetEndPoint(0));
        data.DatumEnd = Point(datum.GeometryCurve.GetEndPoint(1));
        data.SiteSidePoint = Point(ray.GeometryCurve.GetEndPoint(1));
        var widthParameter = Parameter(document, "BIMChecker_RoadRequiredWidth", data);
        // The width is accepted only as a double parameter of the Length spec; anything else
        // records an issue and leaves RequiredWidth unset.
        if (widthParameter is not null
            && widthParameter.StorageType == StorageType.Double
            && widthParameter.Definition.GetDataType() == SpecTypeId.Length)
        {
            data.RequiredWidth = UnitUtils.ConvertFromInternalUnits(widthParameter.AsDouble(),
                UnitTypeId.Meters);
        }
        else data.Issues.Add("RoadRequiredWidthMissingOrInvalidUnit");
        var fixedParameter = Parameter(document, "BIMChecker_RoadOppositeSideFixed", data);
        // The flag must be a Yes/No integer holding exactly 0 or 1.
        if (fixedParameter is not null
            && fixedParameter.StorageType == StorageType.Integer
            && fixedParameter.Definition.GetDataType() == SpecTypeId.Boolean.YesNo
            && fixedParameter.AsInteger() is 0 or 1)
        {
            data.OppositeSideFixed = fixedParameter.AsInteger() == 1;
        }
        else data.Issues.Add("RoadOppositeSideConditionMissingOrInvalid");
    }

    private static Parameter? Parameter(Document document, string name,
        RoadBuildingLineData data)
    {
        // Only parameters with a value count. Two valued parameters with the same name record a
        // conflict and return null, so callers treat the input as absent.
        var values = document.ProjectInformation.GetParameters(name)
            .Where(p => p.HasValue).ToList();
        if (values.Count > 1)
        {
            data.Issues.Add("RoadParameterConflict:" + name);
            return null;
        }
        return values.SingleOrDefault();
    }

    private static ModelCurve? Curve(Document document, Parameter? parameter,
        ProjectQuantityInfo project, RoadBuildingLineData data)
    {
        // The string is looked up as an element id, and a lookup ArgumentException yields null.
        // Only bound straight model lines outside any non-primary design option are accepted, and
        // each accepted curve's key is added to SourceKeys.
        if (parameter is null || parameter.StorageType != StorageType.String)
            return null;
        var raw = parameter.AsString();
        if (string.IsNullOrWhiteSpace(raw)) return null;
        Element? element;
        try { element = document.GetElement(raw); }
        catch (ArgumentException) { return null; }
        if (element is not ModelCurve curve
            || curve.GeometryCurve is not Line line || !line.IsBound
            || (curve.DesignOption is not null && !curve.DesignOption.IsPrimary)) return null;
        data.SourceKeys.Add(new ElementKey
        {
            DocumentId = project.Key.DocumentId,
            UniqueId = curve.UniqueId
        }.ToString());
        return curve;
    }

    /// <summary>
    /// Only X and Y are kept; Z is dropped.
    /// </summary>
    internal static Pt Point(XYZ p) => new()
    {
        X = UnitUtils.ConvertFromInternalUnits(p.X, UnitTypeId.Meters),
        Y = UnitUtils.ConvertFromInternalUnits(p.Y, UnitTypeId.Meters)
    };
}
