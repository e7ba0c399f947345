/*
 * Reads up to four north lot line references from project information and attaches them, with a
 * true-north vector, to the project quantities. Each parameter holds an element unique id that
 * must resolve to a bound straight model line outside any secondary design option. Its endpoints
 * are kept in meters. The data is attached only when at least one parameter has a value, and bad
 * references become issue codes.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;

namespace BIMChecker.Revit.Extractor;

internal static class NorthLotLineExtractor
{
    internal static void Capture(Document document, ExtractModel model)
    {
        var project = model.ProjectQuantities;
        // Without project quantities there is nowhere to attach the data.
        if (project is null) return;
        var data = new NorthDaylightData();
        var seen = false;
        for (var number = 1; number <= 4; number++)
        {
            // The first name has no suffix, so number 3 reads "BIMChecker_NorthLotLine3".
            var parameterName = "BIMChecker_NorthLotLine" + (number == 1 ? "" : number.ToString());
            var values = document.ProjectInformation.GetParameters(parameterName).Where(p => p.HasValue).ToList();
            if (values.Count == 0) continue;
            // A valued parameter counts as seen even when its reference is then rejected, so its
            // issue is still reported.
            seen = true;
            if (values.Count != 1 || values[0].StorageType != StorageType.String) { data.Issues.Add("NorthLotLineReferenceConflict:" + parameterName); continue; }
            var text = values[0].AsString();
            // Blank text adds neither a line nor an issue.
            if (string.IsNullOrWhiteSpace(text)) continue;
            Element? referenced;
            // A malformed unique id throwing ArgumentException is handled the same as an id that
            // finds no element.
            try { referenced = document.GetElement(text); }
            catch (ArgumentException) { referenced = null; }
            if (referenced is not ModelCurve { GeometryCurve: Line line } || !line.IsBound || (referenced.DesignOption is not null && !referenced.DesignOption.IsPrimary)) { data.Issues.Add("NorthLotLineMustBeStraightModelCurve:" + parameterName); continue; }
            data.LotLines.Add(new LotLineSegment { Start = ToPoint(line.GetEndPoint(0)), End = ToPoint(line.GetEndPoint(1)) });
            // The key has no link path, since the line is read from the host document itself.
            data.SourceKeys.Add(new ElementKey { DocumentId = project.Key.DocumentId, UniqueId = referenced.UniqueId }.ToString());
        }
        if (!seen) return;
        project.NorthDaylight = data;
        try
        {
            var angle = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle;
            // Sine and cosine of the angle give a unit vector: angle 0 gives (0, 1), and π/2 gives
            // (1, 0).
            data.TrueNorth = new Pt { X = Math.Sin(angle), Y = Math.Cos(angle) };
        }
        catch (Exception ex) { data.Issues.Add("TrueNorthUnavailable:" + ex.Message); }
    }

    // Revit model coordinates are internal feet; north comparison uses meters.
    internal static Pt ToPoint(XYZ p) => new Pt
    {
        X = UnitUtils.ConvertFromInternalUnits(p.X, UnitTypeId.Meters),
        Y = UnitUtils.ConvertFromInternalUnits(p.Y, UnitTypeId.Meters)
    };
}
