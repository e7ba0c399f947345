/*
 * Reads declared glass-pane parameters from a window instance, or from its type when the instance
 * has none, into a FirefighterGlazingData attached to the window. Every parameter read goes
 * through ReadSingle. Each reader records a problem in Issues and returns null rather than
 * throwing, so one bad value does not stop the remaining panes from being read. A window without a
 * pane-count parameter and without a conflict gets no record at all.
 */
using System.Linq;
using Autodesk.Revit.DB;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;

namespace BIMChecker.Revit.Extractor;

internal static class FirefighterGlazingExtractor
{
    internal static void Capture(Element element, Element? type, WindowInfo window)
    {
        var data = new FirefighterGlazingData();
        if (type != null)
        {
            data.TypeKey = new ElementKey
            {
                DocumentId = window.Key.DocumentId,
                LinkPath = window.Key.LinkPath,
                UniqueId = type.UniqueId,
            }.ToString();
        }
        var declaredParam = ReadSingle("BIMChecker_GlassPaneCount");
        // A conflicting pane count leaves declaredParam null but adds an issue, so the record is
        // still attached and the invalid-unit check below also fires.
        if (declaredParam == null && data.Issues.Count == 0) return;
        window.FirefighterGlazing = data;

        // The count must be an Integer-spec parameter stored as an integer; a null from a conflict
        // also fails here.
        if (declaredParam is not { StorageType: StorageType.Integer } ||
            declaredParam.Definition.GetDataType() != SpecTypeId.Int.Integer)
        {
            data.Issues.Add("GlassPaneCountInvalidUnit");
            return;
        }
        data.DeclaredPaneCount = declaredParam.AsInteger();
        // Only one to three panes are supported; zero, negative or larger counts stop before any
        // pane is read.
        if (data.DeclaredPaneCount is < 1 or > 3)
        {
            data.Issues.Add("UnsupportedGlassPaneCount");
            return;
        }

        // Pane parameters are numbered from 1, for example "BIMChecker_GlassPane2Kind" for the
        // second pane.
        for (int i = 1; i <= data.DeclaredPaneCount.Value; i++)
        {
            string prefix = "BIMChecker_GlassPane" + i;
            var kindParam = ReadSingle(prefix + "Kind");
            // A missing kind stays Unknown without an issue; only an unrecognised value is reported.
            GlassPaneKind kind = GlassPaneKind.Unknown;
            if (kindParam != null)
            {
                // A non-text parameter gives a null value and is reported as unknown. Matching
                // happens after trimming and is exact, so "tempered" is not recognised.
                string? value = kindParam.StorageType == StorageType.String ? kindParam.AsString()?.Trim() : null;
                kind = value == "Float" ? GlassPaneKind.Float
                     : value == "Tempered" ? GlassPaneKind.Tempered
                     : value == "HeatStrengthened" ? GlassPaneKind.HeatStrengthened
                     : GlassPaneKind.Unknown;
                if (kind == GlassPaneKind.Unknown) data.Issues.Add("UnknownGlassPaneKind:" + prefix);
            }
            var filmParam = ReadSingle(prefix + "HasFilm");
            bool? hasFilm = null;
            if (filmParam != null)
            {
                // Only a Yes/No parameter holding 0 or 1 sets the flag; otherwise the flag stays
                // null and an issue is added.
                if (filmParam.StorageType == StorageType.Integer && filmParam.Definition.GetDataType() == SpecTypeId.Boolean.YesNo &&
                    (filmParam.AsInteger() == 0 || filmParam.AsInteger() == 1))
                {
                    hasFilm = filmParam.AsInteger() == 1;
                }
                else { data.Issues.Add("GlassFilmFlagInvalid:" + prefix); }
            }
            // A pane is added even when some of its values are invalid, so Panes always holds
            // DeclaredPaneCount entries.
            data.Panes.Add(new GlassPaneData
            {
                Kind = kind,
                ThicknessMeters = ReadLength(prefix + "Thickness"),
                HasFilm = hasFilm,
                FilmThicknessMeters = ReadLength(prefix + "FilmThickness"),
            });
        }

        Parameter? ReadSingle(string name)
        {
            var parameters = element.GetParameters(name).Where(p => p.HasValue).ToList();
            // The type is consulted only when the instance has no valued parameter of that name,
            // so an instance value overrides the type.
            if (parameters.Count == 0 && type != null) parameters = type.GetParameters(name).Where(p => p.HasValue).ToList();
            // Duplicates are a conflict rather than a choice; with zero or one entry,
            // SingleOrDefault returns null or that parameter.
            if (parameters.Count > 1) { data.Issues.Add("GlassParameterConflict:" + name); return null; }
            return parameters.SingleOrDefault();
        }

        double? ReadLength(string name)
        {
            var parameter = ReadSingle(name);
            if (parameter == null) return null;
            // Lengths must carry the Length spec and are converted from Revit internal units to
            // meters.
            if (parameter.StorageType != StorageType.Double || parameter.Definition.GetDataType() != SpecTypeId.Length)
            {
                data.Issues.Add("GlassParameterInvalidLength:" + name);
                return null;
            }
            return UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), UnitTypeId.Meters);
        }
    }
}
