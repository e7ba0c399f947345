/*
 * Derives up to three reference quantities for the project from the spatial snapshot's finish
 * triangles: a plan footprint area, a gross area summed over floor levels, and a height span.
 * Populate first checks that the snapshot belongs to the model and that every "Floors" building
 * part has a unique key, at least one "floor" triangle and only finite coordinates. It then
 * projects the triangles to plan through TriangleOnPlan and merges them with
 * ProjectedTriangleArea.Union via Area. Each result goes through SetQuantity, which writes it into
 * ProjectQuantities.Dimensions only when it is finite and positive and no entry for that id
 * already holds data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Spatial;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Measures
{
    /// <summary>
    /// Final, conservative measurement projections from the single spatial snapshot.
    /// These are rebuildable checker outputs, not extracted quantities.
    /// </summary>
    public static class ProjectGeometryQuantities
    {
        /// <summary>
        /// Drops Z so that the union is taken on the plan; floors stacked at different heights
        /// therefore overlap in this projection.
        /// </summary>
        internal static ProjectedTriangleArea.Triangle TriangleOnPlan(FinishTriangle t)
        {
            return new ProjectedTriangleArea.Triangle
            {
                A = new ProjectedTriangleArea.Point { X = t.A.X, Y = t.A.Y },
                B = new ProjectedTriangleArea.Point { X = t.B.X, Y = t.B.Y },
                C = new ProjectedTriangleArea.Point { X = t.C.X, Y = t.C.Y }
            };
        }

        /// <summary>
        /// A null result from the union is passed on unchanged; SetQuantity and the per-level loop
        /// both treat null as no area.
        /// </summary>
        internal static double? Area(IEnumerable<FinishTriangle> items)
        {
            return ProjectedTriangleArea.Union(
                items.Select(TriangleOnPlan).ToList());
        }

        public static void Populate(ExtractModel model)
        {
            ProjectQuantityInfo project = model.ProjectQuantities;
            SpatialSnapshot spatial = model.SpatialGeometry;
            // A snapshot whose id differs from the model's would pair geometry with the wrong
            // extraction, so every quantity is skipped.
            if (project == null || spatial == null ||
                spatial.SnapshotId != model.SnapshotId ||
                spatial.FinishSurfaces == null)
            {
                return;
            }

            List<BuildingPartInfo> floors = model.BuildingParts
                .Where(x => x.Category == "Floors")
                .ToList();
            // If a key occurs twice, its triangles cannot be tied to a single floor, so nothing is
            // produced.
            if (floors.Count == 0 ||
                floors.GroupBy(x => x.Key.ToString()).Any(g => g.Count() > 1))
            {
                return;
            }
            var keys = new HashSet<string>(floors.Select(x => x.Key.ToString()));
            var faces = spatial.FinishSurfaces
                .Where(t => t.Role == "floor" && keys.Contains(t.Key))
                .ToList();
            // Every floor must own at least one triangle. Without this check, a floor with no
            // geometry would silently shrink the union.
            if (faces.Count == 0 || floors.Any(f => !faces.Any(t => t.Key == f.Key.ToString())))
            {
                return;
            }
            // Z is checked here as well because the height below reads floor Z values. One bad
            // vertex cancels all three quantities.
            foreach (FinishTriangle t in faces)
            {
                foreach (Pt p in new[] { t.A, t.B, t.C })
                {
                    if (!UnitConverter.IsFinite(p.X) || !UnitConverter.IsFinite(p.Y) ||
                        !UnitConverter.IsFinite(p.Z))
                    {
                        return;
                    }
                }
            }
            // Do not infer statutory GFA, setback or wall-centreline treatment
            // from this projection.
            double? footprint = Area(faces);
            SetQuantity(model, spatial, faces, project, "building.footprint_area", footprint, "m2",
                        "floor_plan_union", new JObject
                        {
                            ["note"] = "모델 바닥 상부의 평면 투영 합집합 참고값. 외벽 중심선·처마·법정 산입 및 제외 미확인.",
                            ["floor_count"] = floors.Count,
                            ["triangle_count"] = faces.Count
                        });

            // Gross area is attempted only when every floor has a finite reference level.
            // Otherwise floors could not be grouped by level.
            if (floors.All(f => f.ReferenceLevelElevation.HasValue &&
                                UnitConverter.IsFinite(f.ReferenceLevelElevation.Value)))
            {
                // Levels are grouped at centimetre precision. For example, 3.004 and 2.996 both
                // round to 3.00 and share a group, while 3.012 rounds to 3.01 and forms its own.
                var groups = floors
                    .GroupBy(f => Math.Round(f.ReferenceLevelElevation.Value, 2))
                    .ToList();
                double sum = 0;
                bool complete = true;
                var groupEvidence = new JArray();
                foreach (var group in groups)
                {
                    // The union is taken within each level and the levels are then added. Two
                    // fully overlapping 100 m² floors at the same level give 100, but one at level
                    // 0 and one at level 3 give 200.
                    var groupKeys = new HashSet<string>(group.Select(f => f.Key.ToString()));
                    double? area = Area(faces.Where(t => groupKeys.Contains(t.Key)));
                    // A single group without an area abandons the whole sum rather than publishing
                    // a partial total.
                    if (!area.HasValue) { complete = false; break; }
                    sum += area.Value;
                    groupEvidence.Add(new JObject
                    {
                        ["reference_level_m"] = group.Key,
                        ["area_m2"] = area.Value
                    });
                }
                if (complete)
                {
                    SetQuantity(model, spatial, faces, project, "building.gross_area", sum, "m2",
                                "floor_level_union_sum",
                                new JObject
                                {
                                    ["note"] = "호스트 좌표계의 기준 레벨 표고별 바닥 투영 합집합 합계 참고값. 1cm 표고 그룹. 법정 연면적 산입·제외/중층/레벨 구성 검수 필요.",
                                    ["groups"] = groupEvidence
                                });
                }
            }

            // Overhead triangles come from all finish surfaces, not only those keyed to floor
            // parts.
            List<FinishTriangle> roofs = spatial.FinishSurfaces
                .Where(t => t.Role == "overhead").ToList();
            if (roofs.Count > 0)
            {
                // Only Z is validated for overhead triangles, because only their heights are used.
                if (roofs.All(t => new[] { t.A, t.B, t.C }.All(p => UnitConverter.IsFinite(p.Z))))
                {
                    // faces is known to be non-empty at this point, so Min has values to work on.
                    // For example, a lowest floor vertex at 0.0 and a highest overhead vertex at
                    // 9.5 give a height of 9.5. If top is not above bottom, SetQuantity drops the
                    // result.
                    double bottom = faces.Min(t =>
                        Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)));
                    double top = roofs.Max(t =>
                        Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z)));
                    // Extremes can be carried by different bounded candidates.  The
                    // checker does not prove that either candidate is vertically
                    // continuous across the reported span, so do not call this a
                    // conservative envelope height.
                    SetQuantity(model, spatial, faces, project, "building.height", top - bottom, "m",
                                "floor_to_overhead_span",
                                new JObject
                                {
                                    ["note"] = "최하부 바닥 상부부터 최상부 상부구조 하부까지 형상 높이 참고값. 평균 지표면·지붕 상단 기준의 법정 높이가 아님.",
                                    ["bottom_m"] = bottom,
                                    ["top_m"] = top
                                });
                }
            }
        }

        private static void SetQuantity(ExtractModel model, SpatialSnapshot spatial,
                                        List<FinishTriangle> faces,
                                        ProjectQuantityInfo project, string id,
                                        double? value, string unit, string method,
                                        JObject evidence)
        {
            // Null, non-finite, zero and negative values are discarded, so a degenerate projection
            // never becomes a measurement.
            if (!value.HasValue || !UnitConverter.IsFinite(value.Value) || value.Value <= 0) return;
            List<Measurement> existing = project.Dimensions.Where(d => d.MeasureId == id).ToList();
            // An existing entry that has a value, a non-Missing quality or any reason takes
            // precedence. Only bare Missing placeholders may be replaced.
            if (existing.Any(d => d.Value.HasValue ||
                                  d.Quality != MeasurementQuality.Missing ||
                                  d.Reasons.Count > 0)) return;
            // The placeholders are removed first so that the id appears once after the Add below.
            project.Dimensions.RemoveAll(d => d.MeasureId == id);
            var measurement = new Measurement
            {
                MeasureId = id,
                SubjectKey = project.Key.ToString(),
                SnapshotId = model.SnapshotId,
                Value = value,
                Unit = unit,
                Quality = MeasurementQuality.Estimated,
                Source = MeasurementSource.Geometry,
                CalculatorId = method,
                CalculatorVersion = "1.0",
                SourceElementKeys = faces.Select(t => t.Key)
                    .Concat(id == "building.height"
                        ? spatial.FinishSurfaces.Where(t => t.Role == "overhead").Select(t => t.Key)
                        : Enumerable.Empty<string>())
                    .Distinct().ToList(),
                Evidence = evidence
            };
            // Both reasons mark the value as a geometric estimate rather than a confirmed
            // statutory figure.
            measurement.Reasons.Add("EstimatedValue");
            measurement.Reasons.Add("StatutoryAreaAndDatumUnconfirmed");
            project.Dimensions.Add(measurement);
        }
    }
}
