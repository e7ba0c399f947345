/*
 * Computes area measurements from other values: an openable area for a curtain-wall panel,
 * site-based coverage and floor-area ratios for the project, and plan areas of overlapping
 * rectangles or triangles. The panel calculator tries sources in a fixed order: a declared
 * openable area, then clear opening width times height, then a ratio times the panel area. It
 * returns null when an input is duplicated, has the wrong unit, is negative or non-finite, or
 * contradicts the openable flag. The ratio resolver reads each operand through user entry, then
 * extracted quantity, then automatic derivation, and carries any bounds into the ratio by interval
 * division. Both union routines sweep across x in strips and merge the covered y-intervals inside
 * each strip, so overlapping shapes are counted once.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Rules;

namespace BIMChecker.Core.Measures
{
    public static class PanelOpeningCalculator
    {
        public static Measurement? Calculate(
            BuildingPartInfo panel,
            double defaultRatio,
            bool? userOpenable = null)
        {
            // A user classification of fixed overrides every dimension and yields zero area
            // without reading any input.
            if (userOpenable == false)
                return panelAreaResult(0, "Panel.UserTypeFixed.Reference");
            // The result is 1 when the user marked the panel openable; otherwise it is the
            // extracted flag, which is null when absent or unusable.
            var openable = userOpenable == true
                ? 1
                : panelValue("panel.is_openable", "number");
            // A flag that is present but not exactly 0 or 1 stops the calculation. That includes a
            // null flag caused by duplicates or a wrong unit, because a lifted comparison of null
            // with 0 or 1 is true.
            if (userOpenable is null
                && Has("panel.is_openable")
                && openable != 0
                && openable != 1)
                return null;
            // A declared area takes precedence over all other sources. Zero passes on a fixed
            // panel, but a positive area on a panel flagged 0 is a contradiction.
            if (Has("panel.openable_area"))
            {
                var area = panelValue("panel.openable_area", "m2");
                if (area is null
                    || (openable == 0 && area.Value > 0)) return null;
                return panelAreaResult(area.Value, "Panel.DeclaredOpenableArea");
            }
            // Either dimension alone enters this branch, and then both are required. A width
            // without a height returns null instead of falling through to the ratio path. Example:
            // 1.2 m by 0.8 m gives 0.96 m2.
            if (Has("panel.clear_opening_width")
                || Has("panel.clear_opening_height"))
            {
                var width = panelValue("panel.clear_opening_width", "m");
                var height = panelValue("panel.clear_opening_height", "m");
                if (width is null || height is null
                    || !UnitConverter.IsFinite(width.Value * height.Value)
                    || (openable == 0 && width.Value * height.Value > 0))
                    return null;
                return panelAreaResult(width.Value * height.Value,
                    "Panel.ClearOpeningRectangle.Reference");
            }
            // An absent ratio leaves declaredRatio null and selects the project default. A present
            // but unusable ratio, or one above 1, rejects the panel. Negative values are already
            // removed by panelValue.
            var declaredRatio = panelValue("panel.openable_ratio", "number");
            var usedDefaultRatio = !Has("panel.openable_ratio");
            if (!usedDefaultRatio
                && (declaredRatio is null || declaredRatio > 1.0))
                return null;
            // A panel flagged fixed gets zero area unless it declares a positive ratio. A null
            // ratio compares as not greater than 0, so it also yields zero.
            if (openable == 0)
                return declaredRatio > 0
                    ? null
                    : panelAreaResult(0, "Panel.FixedClassification.Reference");
            // The project default applies only to a panel positively known to be openable. An
            // unknown flag with no other data returns null, and the default itself must lie in [0,
            // 1].
            if (usedDefaultRatio)
            {
                if (openable != 1 || !UnitConverter.IsFinite(defaultRatio)
                    || defaultRatio < 0 || defaultRatio > 1) return null;
                declaredRatio = defaultRatio;
            }
            // A zero ratio returns before the panel area is required, so a panel with no area
            // still gets a result.
            if (declaredRatio == 0)
                return panelAreaResult(0, "Panel.ZeroOpeningRatio.Reference");
            // Example: a panel area of 2.5 m2 with a ratio of 0.3 gives 0.75 m2.
            var panelArea = panelValue("panel.area", "m2");
            if (panelArea is null || panelArea.Value <= 0
                || !UnitConverter.IsFinite(panelArea.Value * declaredRatio.Value))
                return null;
            var result = panelAreaResult(panelArea.Value * declaredRatio.Value,
                usedDefaultRatio ? "Panel.ProjectDefaultOpeningRatio.Estimated"
                : "Panel.DeclaredOpeningRatio.Reference");
            // These evidence fields are added only on the ratio path, after panelAreaResult has
            // built the base evidence.
            result.Evidence["opening_ratio"] = declaredRatio.Value;
            result.Evidence["assumed"] = usedDefaultRatio;
            result.Evidence["panel_area_m2"] = panelArea.Value;
            return result;

            // Counts entries whatever their quality. A present but unusable input therefore still
            // blocks fallback to the later branches.
            bool Has(string id)
                => panel.Dimensions.Any(d => d.MeasureId == id);

            // Accepts exactly one entry with an exact unit string (no conversion), a quality other
            // than Missing or Conflicting, and a finite, non-negative value; anything else returns
            // null.
            double? panelValue(string id, string unit)
            {
                var values = panel.Dimensions.Where(d => d.MeasureId == id).ToList();
                if (values.Count != 1 || values[0].Unit != unit
                    || values[0].Value is null
                    || values[0].Quality == MeasurementQuality.Missing
                    || values[0].Quality == MeasurementQuality.Conflicting)
                    return null;
                var value = values[0].Value.Value;
                if (!UnitConverter.IsFinite(value) || value < 0) return null;
                return value;
            }

            // Every success path goes through here, so all results are Estimated geometry
            // measurements keyed to the panel. The method name becomes CalculatorId, and every
            // panel.* input is recorded as evidence.
            Measurement panelAreaResult(double area, string method)
            {
                var m = new Measurement
                {
                    MeasureId = "panel.openable_area",
                    SubjectKey = panel.Key.ToString(),
                    Value = area,
                    Unit = "m2",
                    Source = MeasurementSource.Geometry,
                    Quality = MeasurementQuality.Estimated,
                    CalculatorId = method,
                    CalculatorVersion = "1.0"
                };
                m.SourceElementKeys.Add(panel.Key.ToString());
                m.Evidence = new JObject
                {
                    ["inputs"] = JArray.FromObject(panel.Dimensions.Where(d => d.MeasureId.StartsWith("panel."))),
                    ["note"] = "커튼월 패널 개방 정보 기반 참고 계산",
                    ["user_type_openable"] = userOpenable,
                    ["panel_type_key"] = panel.PanelTypeKey,
                    ["panel_type"] = string.Join(" / ", new[] { panel.FamilyName, panel.TypeName ?? panel.Name }
                        .Where(s => !string.IsNullOrWhiteSpace(s)))
                };
                return m;
            }
        }
    }

    internal static class ProjectAreaRatios
    {
        /// <summary>
        /// Any measure id other than building.coverage_ratio is computed as a floor area ratio.
        /// </summary>
        internal static Measurement Resolve(
            MeasureRequest request,
            EvaluationContext context)
        {
            var coverage = request.MeasureId == "building.coverage_ratio";
            var numerator = Read(coverage
                ? "building.footprint_area"
                : "building.floor_area_ratio_area", context);
            // Gross area substitutes only for the floor-area-ratio numerator, and using it forces
            // the result to Estimated.
            var grossReference = !coverage && numerator is null;
            if (grossReference)
                numerator = Read("building.gross_area", context);
            var denominator = Read("site.area", context);
            // The evidence names the purpose-specific numerator id, not the gross-area fallback,
            // even when both were absent.
            if (numerator is null || denominator is null)
            {
                var miss = Measurement.Missing(request.MeasureId, "project",
                    "EmptyValue");
                miss.Evidence = new JObject
                {
                    ["missing_measure_ids"] = new JArray(new[]
                    {
                        numerator is null ? coverage
                            ? "building.footprint_area" : "building.floor_area_ratio_area" : null,
                        denominator is null ? "site.area" : null
                    }.Where(id => id is not null)),
                    ["note"] = "산정 목적이 같은 면적과 대지면적이 필요합니다. 일반 연면적은 용적률 산정면적의 확정 대체값이 아닙니다."
                };
                return miss;
            }
            // An unusable operand passes on its own quality and its first reason, so a Conflicting
            // input yields a Conflicting ratio rather than a plain missing one.
            foreach (var operand in new[] { numerator, denominator })
            {
                if (operand.Quality == MeasurementQuality.Missing
                    || operand.Quality == MeasurementQuality.Conflicting
                    || operand.Value is null)
                {
                    var missing = Measurement.Missing(request.MeasureId, "project",
                        operand.Reasons.FirstOrDefault() ?? "EmptyValue");
                    missing.Quality = operand.Quality;
                    return missing;
                }
                if (operand.Unit != "m2")
                    return Measurement.Missing(request.MeasureId, "project",
                        "UnitMismatch");
            }
            // The numerator may be zero but the denominator must be positive, and the quotient
            // must be finite.
            if (!UnitConverter.IsFinite(numerator.Value!.Value)
                || !UnitConverter.IsFinite(denominator.Value!.Value)
                || numerator.Value.Value < 0 || denominator.Value.Value <= 0
                || !UnitConverter.IsFinite(numerator.Value.Value
                    / denominator.Value.Value))
                return Measurement.Missing(request.MeasureId, "project",
                    "CalculationError");
            // The ratio is Validated only when both operands are Validated and no gross-area
            // substitute was used.
            var estimated = grossReference
                || numerator.Quality != MeasurementQuality.Validated
                || denominator.Quality != MeasurementQuality.Validated;
            // Interval division puts the smallest numerator over the largest denominator, and the
            // reverse. Example: 400..440 over 1000..1100 gives 0.364..0.44.
            if (!TryGetBounds(numerator, out var low, out var high)
                || !TryGetBounds(denominator, out var lowerDenominator, out var upperDenominator)
                || lowerDenominator <= 0
                || !UnitConverter.IsFinite(low / upperDenominator)
                || !UnitConverter.IsFinite(high / lowerDenominator))
                return Measurement.Missing(request.MeasureId, "project",
                    "CalculationError");
            // Without any lower bound, TryGetBounds set both ends to the value, so no bounds are
            // published.
            var hasBounds = numerator.LowerBound is not null
                || denominator.LowerBound is not null;
            return new Measurement
            {
                MeasureId = request.MeasureId,
                SubjectKey = "project",
                SnapshotId = context.Model.SnapshotId,
                Value = numerator.Value.Value / denominator.Value.Value,
                Unit = "ratio",
                LowerBound = hasBounds ? low / upperDenominator : null,
                UpperBound = hasBounds ? high / lowerDenominator : null,
                Source = MeasurementSource.Relation,
                Quality = estimated ? MeasurementQuality.Estimated : MeasurementQuality.Validated,
                CalculatorId = coverage ? "coverage_ratio" : "floor_area_ratio",
                CalculatorVersion = "1.2",
                Reasons = estimated ? new() { "EstimatedValue" } : new(),
                SourceElementKeys = numerator.SourceElementKeys
                    .Concat(denominator.SourceElementKeys).Distinct().ToList(),
                Evidence = new JObject
                {
                    ["numerator"] = JObject.FromObject(numerator),
                    ["denominator"] = JObject.FromObject(denominator),
                    ["gross_area_reference_only"] = grossReference,
                    ["ratio_scale"] = "1.0 = 100%"
                }
            };
        }

        /// <summary>
        /// Lookup order is a user-entered value first, then a single extracted project quantity
        /// that has no reasons and is Validated, then automatic derivation. The
        /// one-measure package makes the lookup treat the id as an area in m2.
        /// </summary>
        private static Measurement? Read(string id, EvaluationContext context)
        {
            EvaluationContext c = new() { Model = context.Model, Project = context.Project, Package = new RulePackage { Measures = { new MeasureDefinition { MeasureId = id, CanonicalUnit = "m2", ValueType = "area" } } } };
            var request = new MeasureRequest { MeasureId = id };
            var manual = DimensionValues.User(request, c);
            if (manual is not null) return manual;
            // Only a single extracted entry is considered. Duplicates, entries with reasons, or
            // entries that are not Validated fall through to automatic derivation.
            var extracted = context.Model.ProjectQuantities?.Dimensions
                .Where(d => d.MeasureId == id).ToList();
            var usable = extracted?.Count == 1 ? extracted.FirstOrDefault(d => !d.Reasons.Any()
                && d.Quality == MeasurementQuality.Validated) : null;
            if (usable is not null) return ProfileEditorService.Copy(usable);
            return DimensionValues.Automatic(request, c);
        }

        /// <summary>
        /// Bounds must be both present or both absent, finite, non-negative at the low end, and
        /// must enclose the value. A missing bound is replaced by the value itself.
        /// </summary>
        internal static bool TryGetBounds(Measurement operand, out double low, out double high)
        {
            low = operand.LowerBound ?? operand.Value!.Value;
            high = operand.UpperBound ?? operand.Value!.Value;
            return operand.LowerBound is not null == (operand.UpperBound is not null)
                && UnitConverter.IsFinite(low) && UnitConverter.IsFinite(high)
                && low >= 0 && operand.Value!.Value >= low && operand.Value.Value <= high;
        }
    }

    public static class ProjectedGlazingArea
    {
        public sealed class Rectangle
        {
            public double X0 { get; set; }
            public double X1 { get; set; }
            public double Y0 { get; set; }
            public double Y1 { get; set; }
        }

        /// <summary>
        /// Rejects empty input, more than 2,000 rectangles, and any rectangle with zero or inverted
        /// extent. The cap bounds the quadratic strip-by-rectangle scan.
        /// </summary>
        public static double? Union(IReadOnlyList<Rectangle> rectangles)
        {
            if (rectangles.Count == 0 || rectangles.Count > 2_000) return null;
            if (rectangles.Any(r => !UnitConverter.IsFinite(r.X0)
                || !UnitConverter.IsFinite(r.X1) || !UnitConverter.IsFinite(r.Y0)
                || !UnitConverter.IsFinite(r.Y1) || r.X1 <= r.X0 || r.Y1 <= r.Y0))
                return null;
            var xs = rectangles.SelectMany(r => new[] { r.X0, r.X1 })
                .Distinct().OrderBy(x => x).ToArray();
            double area = 0;
            for (int i = 1; i < xs.Length; i++)
            {
                // Between two consecutive distinct x edges, the set of covering rectangles does
                // not change. A strict test at the strip midpoint therefore picks exactly that
                // set.
                var mid = xs[i - 1] + (xs[i] - xs[i - 1]) / 2.0;
                var active = rectangles.Where(r => r.X0 < mid && r.X1 > mid)
                    .OrderBy(r => r.Y0).ToList();
                if (active.Count == 0) continue;
                // The intervals are merged in order of Y0, and touching intervals join. Example:
                // [0,2]x[0,1] and [1,3]x[0,1] cover three unit strips, giving 3 rather than 4.
                double covered = 0, start = active[0].Y0, end = active[0].Y1;
                foreach (var rect in active.Skip(1))
                {
                    if (rect.Y0 > end) { covered += end - start; start = rect.Y0; end = rect.Y1; }
                    else end = Math.Max(end, rect.Y1);
                }
                area += (xs[i] - xs[i - 1]) * (covered + end - start);
            }
            return UnitConverter.IsFinite(area) && area > 0 ? area : null;
        }
    }

    public static class ProjectedTriangleArea
    {
        public sealed class Point { public double X { get; set; } public double Y { get; set; } }
        public sealed class Triangle
        {
            public Point A { get; set; } = new(); public Point B { get; set; } = new();
            public Point C { get; set; } = new();
        }

        public static double? Union(IReadOnlyList<Triangle> input)
        {
            // Accepts up to 1,000 triangles, and every vertex must be finite.
            if (input.Count == 0 || input.Count > 1_000) return null;
            var arbitraryPoints = input.SelectMany(t => new[] { t.A, t.B, t.C }).ToList();
            if (arbitraryPoints.Any(p => !UnitConverter.IsFinite(p.X) || !UnitConverter.IsFinite(p.Y)))
                return null;
            // Taking coordinates relative to the first vertex leaves all areas unchanged.
            var ox = arbitraryPoints[0].X; var oy = arbitraryPoints[0].Y;
            Point Shift(Point p) => new() { X = p.X - ox, Y = p.Y - oy };
            // Triangles with near-zero cross product have no area and are dropped before the
            // sweep.
            var triangles = input.Select(t => new Triangle { A = Shift(t.A), B = Shift(t.B), C = Shift(t.C) })
                .Where(t => Math.Abs(Cross(t.B.X - t.A.X, t.B.Y - t.A.Y, t.C.X - t.A.X, t.C.Y - t.A.Y)) > 1e-12)
                .ToList();
            // Strip boundaries are every vertex x plus every proper edge crossing. Inside a strip,
            // no edges cross, so the covered length changes linearly and sampling at the midpoint
            // is exact.
            var edges = triangles.SelectMany(t => new[] { Tuple.Create(t.A, t.B), Tuple.Create(t.B, t.C), Tuple.Create(t.C, t.A) }).ToList();
            var xs = edges.SelectMany(e => new[] { e.Item1.X, e.Item2.X }).ToList();
            for (int i = 0; i < edges.Count; i++)
                for (int j = i + 1; j < edges.Count; j++)
                {
                    var a = edges[i].Item1; var b = edges[i].Item2;
                    var c = edges[j].Item1; var d = edges[j].Item2;
                    var dx = b.X - a.X; var dy = b.Y - a.Y;
                    var ex = d.X - c.X; var ey = d.Y - c.Y;
                    var denominator = Cross(dx, dy, ex, ey);
                    // Parallel or collinear edge pairs cannot cross at a single point and are
                    // skipped.
                    if (Math.Abs(denominator) < 1e-14) continue;
                    var t = Cross(c.X - a.X, c.Y - a.Y, ex, ey) / denominator;
                    var u = Cross(c.X - a.X, c.Y - a.Y, dx, dy) / denominator;
                    // Endpoint contacts are excluded because vertex x values are already in the
                    // list.
                    if (t > 0 && t < 1 && u > 0 && u < 1) xs.Add(a.X + t * dx);
                    // The computation is abandoned once the boundary list exceeds 20,000, limiting
                    // the quadratic crossing pass.
                    if (xs.Count > 20_000) return null;
                }
            var sorted = xs.Distinct().OrderBy(x => x).ToArray();
            double area = 0;
            for (int k = 1; k < sorted.Length; k++)
            {
                double width = sorted[k] - sorted[k - 1];
                // Strips narrower than 1e-12 are skipped, as they add nothing measurable.
                if (width <= 1e-12) continue;
                var sample = sorted[k - 1] + width / 2;
                var verticals = new List<Tuple<double, double>>();
                foreach (var t in triangles)
                {
                    var vertices = new List<double>();
                    foreach (var e in new[] { Tuple.Create(t.A, t.B), Tuple.Create(t.B, t.C), Tuple.Create(t.C, t.A) })
                    {
                        var a = e.Item1; var b = e.Item2;
                        // Only edges that strictly span the sample x are used, so vertical edges
                        // never reach the division below.
                        if ((sample > Math.Min(a.X, b.X) && sample < Math.Max(a.X, b.X)) == false) continue;
                        vertices.Add(a.Y + (sample - a.X) * (b.Y - a.Y) / (b.X - a.X));
                    }
                    // A non-degenerate triangle spanning the sample cuts it in one vertical
                    // segment, taken from the lowest and highest edge heights.
                    if (vertices.Count >= 2) verticals.Add(Tuple.Create(vertices.Min(), vertices.Max()));
                }
                var ordered = verticals.OrderBy(v => v.Item1).ToList();
                if (ordered.Count == 0) continue;
                double covered = 0, start = ordered[0].Item1, end = ordered[0].Item2;
                foreach (var v in ordered.Skip(1))
                {
                    if (v.Item1 > end) { covered += end - start; start = v.Item1; end = v.Item2; }
                    else end = Math.Max(end, v.Item2);
                }
                area += width * (covered + end - start);
            }
            return UnitConverter.IsFinite(area) && area > 0 ? area : null;
        }

        /// <summary>
        /// Returns the z-component of the 2D cross product, which is twice the signed area of the
        /// triangle spanned by the two vectors.
        /// </summary>
        private static double Cross(double ax, double ay, double bx, double by)
            => ax * by - ay * bx;
    }
}
