using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Mapping;

/// <summary>
/// TEST ONLY. Road building line on the fixture copy: binds the site_road catalog parameters,
/// draws a road datum line and a site-side ray as model lines, points the project parameters at
/// them by UniqueId, and checks that the extraction reads both lines and that the encroachment
/// measure resolves. Everything is rolled back.
/// </summary>
internal static class PilotBuildingLineFixture
{
    public static JObject Run(Document doc, string phaseName, string folder)
    {
        // Everything runs inside this group, and the finally block rolls it back even on success,
        // so the document is left as it was found.
        using var group = new TransactionGroup(doc, "TEST ONLY building line");
        group.Start();
        try
        {
            // A binding conflict aborts before any curve is drawn.
            var report = LawParameterBinder.Bind(doc, new[] { "site_road" }, null);
            if (report.Conflicts.Count > 0) throw new InvalidOperationException("Parameter binding conflict: " + report.Summary());
            // Revit stores lengths in internal feet, while the fixture values are given in metres.
            static double Feet(double meters) => UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);
            string datumId, rayId;
            using (var t = new Transaction(doc, "TEST ONLY road datum and site-side ray"))
            {
                t.Start();
                var plane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
                // The datum runs along X 40 m south of the origin; the ray points north, to the site.
                var datum = doc.Create.NewModelCurve(Line.CreateBound(new XYZ(Feet(-100), Feet(-40), 0), new XYZ(Feet(100), Feet(-40), 0)), plane);
                // The ray starts on the datum at X = 0 and runs 10 m north, from Y −40 to −30.
                var ray = doc.Create.NewModelCurve(Line.CreateBound(new XYZ(0, Feet(-40), 0), new XYZ(0, Feet(-30), 0)), plane);
                datumId = datum.UniqueId; rayId = ray.UniqueId;
                var info = doc.ProjectInformation;
                // Single() throws when a parameter is absent or appears more than once, and a
                // false from Set aborts as well. The required width is 4 m.
                if (!info.GetParameters("BIMChecker_RoadDatumCurve").Single().Set(datumId)
                    || !info.GetParameters("BIMChecker_RoadSiteSideRay").Single().Set(rayId)
                    || !info.GetParameters("BIMChecker_RoadRequiredWidth").Single().Set(Feet(4))
                    || !info.GetParameters("BIMChecker_RoadOppositeSideFixed").Single().Set(0))
                    throw new InvalidOperationException("Cannot set road building line parameters");
                // The curves must be committed for the extraction to see them. The group still
                // rolls them back afterwards.
                if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Road building line curves were not committed");
            }
            var model = RevitExtractor.Extract(doc, phaseName, null);
            var data = model.ProjectQuantities.RoadBuildingLine
                ?? throw new InvalidOperationException("Road building line parameters were not read");
            // Two source keys means both the datum and the ray were resolved.
            if (data.Issues.Count > 0 || data.SourceKeys.Count != 2)
                throw new InvalidOperationException("Road datum/ray not resolved: " + string.Join(", ", data.Issues));
            RulePackage package = new() { Measures = { new MeasureDefinition { MeasureId = RoadBuildingLine.MeasureId, Scope = "project", CanonicalUnit = "m" } } };
            var measure = new BuiltInMeasureResolver().Resolve(new MeasureRequest { MeasureId = RoadBuildingLine.MeasureId },
                new EvaluationContext { Model = model, Package = package, Project = new ProjectContext { PhaseName = phaseName } });
            if (measure.Value == null) throw new InvalidOperationException("Road building line encroachment missing: " + string.Join(", ", measure.Reasons));
            var result = new JObject
            {
                ["datum"] = datumId, ["site_side_ray"] = rayId, ["required_width"] = data.RequiredWidth,
                ["encroachment"] = measure.Value, ["quality"] = measure.Quality.ToString()
            };
            // The JSON file lies outside the document, so it survives the rollback.
            File.WriteAllText(Path.Combine(folder, "building-line.json"), result.ToString());
            return result;
        }
        finally
        {
            if (group.HasStarted() && !group.HasEnded()) group.RollBack();
        }
    }
}
