/*
 * Computes two north-daylight measures for a project from modelled geometry. The first is the
 * setback of building parts at or below 10 m; the second is the ratio of distance to half-height
 * for parts above 10 m. Both are measured along true north from each footprint vertex to the
 * designated lot-line segments. Distances does the shared ray casting, and Resolve starts from a
 * Missing measurement that it fills only after the data, the footprint and the distances all
 * succeed. PopulateFacts separately writes an estimated flag saying whether the highest modelled
 * point exceeds 10 m.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Measures
{
    /// 인접 대지경계선 일조권(전용주거·일반주거와 이에 서로 인접하며 방화지구 밖인 경우) —
    /// 건축법 제61조 제1항 각 호, 건축령 제86조 제2항.
    /// 도북방향(true-north) 수평거리만으로 잽니다. 실제 태양 위치는 UTM·부지 좌표 위치와 설계변경에 따라 바뀌므로 쓰지 않는다.
    public sealed class NorthDaylightData
    {
        public List<LotLineSegment> LotLines { get; set; } = new();
        /// 건축령 제86조 제2항 각 호는 ‘정북방향으로의 인접 대지경계선’을 기준으로 합니다.
        public Pt TrueNorth { get; set; } = new() { Y = 1.0 };
        public List<string> SourceKeys { get; set; } = new();
        /// <summary>
        /// A non-empty list stops both Distances and Resolve, and Resolve reports these entries as
        /// its reasons.
        /// </summary>
        public List<string> Issues { get; set; } = new();
    }

    public sealed class LotLineSegment
    {
        public Pt Start { get; set; } = new();
        public Pt End { get; set; } = new();
    }

    public static class NorthDaylight
    {
        public const string LowMeasure = "site.north_setback";
        public const string HighMeasure = "site.north_daylight_height_ratio";
        public const string LowCalculator = "site_north_setback_low_parts";
        public const string HighCalculator = "site_north_daylight_high_parts";
        public const string HighPartFlag = "site.building_part_above_10m";
        public const string ExemptFlag = "site.north_daylight_exempt";
        /// <summary>
        /// Vertices at exactly 10 m fall into the low measure; only heights strictly above 10 count
        /// as high parts.
        /// </summary>
        public const double HeightLimit = 10.0;
        /// <summary>
        /// Tags the facts PopulateFacts writes, so a rerun can remove its own earlier fact without
        /// touching facts from other sources.
        /// </summary>
        private const string FactCalculator = "site_north_high_part_reference";

        public sealed class PartDistance
        {
            public double Height { get; set; }
            /// <summary>
            /// This is the ray parameter along the unit north vector, so it is in plan units and is
            /// negative when the chosen lot line lies south of the vertex.
            /// </summary>
            public double Distance { get; set; }
            public Pt Point { get; set; } = new();
        }

        /// Shared, best-effort per-vertex geometry for both the calculators and the
        /// auto-detected building-height fact.
        public static List<PartDistance>? Distances(NorthDaylightData data, BuildingFootprint footprint,
            out int uncovered)
        {
            // Returns null when there are issues, no lot lines, a degenerate north vector or no
            // ground elevation. Uncovered counts vertices whose north ray meets no segment.
            uncovered = 0;
            var n = Math.Sqrt(data.TrueNorth.X * data.TrueNorth.X + data.TrueNorth.Y * data.TrueNorth.Y);
            if (data.Issues.Count > 0 || data.LotLines.Count == 0 || !UnitConverter.IsFinite(n) || n < 1e-8 ||
                footprint.GroundElevation is not { } ground)
                return null;
            // 정북 단위벡터. 도북 방향 수평거리만 씁니다(실제 태양 위치 불사용).
            var nx = data.TrueNorth.X / n;
            var ny = data.TrueNorth.Y / n;
            var parts = new List<PartDistance>();
            // 지표면 위 꼭짓점마다, 그 꼭짓점으로 진북 방향 반직선을 그어 가장 가까운 대지경계선까지의 수평거리.
            foreach (var point in footprint.Polygons.SelectMany(p => p))
            {
                double height;
                height = point.Z - ground;
                // Points at, below or within 5 cm of ground level are skipped, so they never
                // become parts and are not counted as uncovered.
                if (height <= 0.05)
                    continue;
                double? best = null;
                foreach (var lot in data.LotLines)
                {
                    var vx = lot.End.X - lot.Start.X;
                    var vy = lot.End.Y - lot.Start.Y;
                    // Computes the 2D cross product of north with the segment direction; a value
                    // near zero means the two are parallel and no single crossing exists.
                    var den = nx * vy - ny * vx;
                    if (Math.Abs(den) < 1e-12) continue; // 정북 방향과 평행한 경계선
                    var wx = lot.Start.X - point.X;
                    var wy = lot.Start.Y - point.Y;
                    // Solves point + t·north = start + u·v. For example, point (0,0), north (0,1)
                    // and segment (-5,10)–(5,10) give den = -10, t = 10 and u = 0.5, which is the
                    // crossing at (0,10).
                    var t = (wx * vy - wy * vx) / den; // ray 매개변수
                    var u = (wx * ny - wy * nx) / den; // segment 매개변수
                    // The small tolerance keeps crossings exactly at segment endpoints. The value
                    // t is not bounded, so a segment behind the vertex gives a negative t that can
                    // win the minimum.
                    if (u < -1e-9 || u > 1.0 + 1e-9) continue;
                    if (best is null || t < best) best = t;
                }
                if (best is not { } distance) { uncovered++; continue; }
                parts.Add(new PartDistance { Height = height, Distance = distance, Point = point });
            }
            return parts;
        }

        /// Populate the auto-detectable building-height flag as a reviewable
        /// condition fact.
        public static void PopulateFacts(ExtractModel model)
        {
            var project = model.ProjectQuantities;
            if (project == null)
                return;
            // Removing the previous auto fact first lets the next check see only facts from other
            // sources. If one of those already carries the flag, it is kept and nothing is added.
            project.ConditionFacts?.RemoveAll(f => f.CalculatorId == FactCalculator);

            if (project.ConditionFacts != null && project.ConditionFacts.Any(f => f.MeasureId == HighPartFlag))
                return;
            var footprint = BuildingFootprint.Build(model, out _);
            if (footprint?.GroundElevation == null)
                return;
            // Uses the single highest vertex minus ground, so the flag is 1 only when that exceeds
            // 10 m.
            var height = footprint.Polygons.SelectMany(p => p)
                .Max(p => p.Z) - footprint.GroundElevation.Value;
            (project.ConditionFacts ??= new List<Measurement>()).Add(new Measurement
            {
                MeasureId = HighPartFlag, SubjectKey = project.Key.ToString(), Unit = "number",
                Value = height > HeightLimit ? 1 : 0, Quality = MeasurementQuality.Estimated,
                Source = MeasurementSource.Geometry, CalculatorId = FactCalculator, CalculatorVersion = "1.0",
                SnapshotId = model.SnapshotId,
                Reasons = { "GroundLevelAndRoofGeometryUnconfirmed" },
                Evidence = new JObject
                {
                    ["highest_modelled_part_m"] = Math.Round(height, 3),
                    ["note"] = "바닥 상면과 벽체 상단 기준 참고값. 지붕 요소와 실제 지표면은 포함하지 않습니다.",
                },
            });
        }

        public static Measurement ResolveLow(MeasureRequest request, EvaluationContext context)
            => Resolve(request, context, high: false);

        public static Measurement ResolveHigh(MeasureRequest request, EvaluationContext context)
            => Resolve(request, context, high: true);

        private static Measurement Resolve(MeasureRequest request, EvaluationContext context, bool high)
        {
            // Every early return below leaves this Missing status in place and replaces only its
            // reasons.
            var result = Measurement.Missing(request.MeasureId, "project",
                "NorthLotLineMissing");
            result.Unit = high ? "number" : "m";
            result.CalculatorId = high ? HighCalculator : LowCalculator;
            result.CalculatorVersion = "1.0";
            result.Source = MeasurementSource.Geometry;
            result.SnapshotId = context.Model.SnapshotId;
            var data = context.Model.ProjectQuantities?.NorthDaylight;
            if (data == null)
                return result;
            result.Evidence = new JObject { ["north"] = JObject.FromObject(data) };
            if (data.Issues.Count > 0)
            {
                result.Reasons = new List<string>(data.Issues);
                return result;
            }
            var footprint = BuildingFootprint.Build(context.Model, out var footprintReason);
            if (footprint == null)
            {
                // A plain missing-geometry result keeps the default lot-line reason; any other
                // footprint reason replaces it.
                if (footprintReason != "BuildingFootprintGeometryMissing")
                    result.Reasons = new List<string> { footprintReason };
                return result;
            }
            var distances = Distances(data, footprint, out var uncovered);
            if (distances == null)
            {
                result.Reasons = new List<string> { "NorthLotLineOrGroundLevelInvalid" };
                return result;
            }
            var parts = distances.Where(p => high ? p.Height > HeightLimit : p.Height <= HeightLimit)
                .ToList();
            if (parts.Count == 0)
            {
                result.Reasons = new List<string>
                {
                    distances.Count == 0 ? "NorthLotLineNotFacingBuilding"
                        : high ? "NoPartAboveTenMetres" : "NoPartAtOrBelowTenMetres",
                };
                return result;
            }
            // 건축령 제86조 제2항은 인접 대지경계선과 건축물의 각 부분 사이 수평거리의 최솟값으로 검사합니다.
            // 최저 안전 여유가 기준을 충족하지 못하면 이를 포함한 전체 부분이 기준을 충족하지 못한다고 판단합니다.
            var governing = parts.OrderBy(p => high ? p.Distance / (p.Height / 2.0) : p.Distance)
                .First();
            var measured = high ? governing.Distance / (governing.Height / 2.0) : governing.Distance;
            if (!UnitConverter.IsFinite(measured))
            {
                result.Reasons = new List<string> { "NorthDaylightNonFinite" };
                return result;
            }
            // This reason is attached even on success, marking the value as estimated from floor
            // and wall vertices only.
            result.Reasons = new List<string> { "FloorAndWallProjectionOnlyLegalLotLineUnreviewed" };
            if (measured < 0)
            {
                // Clamping to zero keeps the value non-negative while the added reason records the
                // crossing.
                measured = 0; // 경계선이 건축물 뒤쪽(=남쪽) — 음수 거리
                result.Reasons.Add("BuildingBeyondNorthLotLine");
            }
            result.Value = measured;
            result.RawValue = measured;
            result.RawUnit = result.Unit;
            result.Quality = MeasurementQuality.Estimated;
            // Merges lot-line and footprint element keys, with duplicates removed.
            result.SourceElementKeys = data.SourceKeys.Concat(footprint.SourceKeys).Distinct().ToList();
            result.Evidence["governing_part"] = new JObject
            {
                ["height_m"] = Math.Round(governing.Height, 4),
                ["north_distance_m"] = Math.Round(governing.Distance, 4),
                ["required_m"] = Math.Round(high ? governing.Height / 2.0 : 1.5, 4),
                ["x"] = Math.Round(governing.Point.X, 3),
                ["y"] = Math.Round(governing.Point.Y, 3),
            };
            result.Evidence["parts_checked"] = parts.Count;
            // This count covers all vertices in both height bands, not only the parts checked for
            // this measure.
            result.Evidence["parts_without_north_line"] = uncovered;
            result.Evidence["footprint"] = footprint.Evidence;
            result.Evidence["note"] = "지상 바닥 상면·벽체 상단의 꼭짓점에서 진북 방향으로 지정 경계선까지 잰 참고값. 지붕·돌출부, 실제 지표면, 조례로 정한 거리는 별도 검수.";
            return result;
        }
    }
}
