/*
 * Derives reference values for a room's ceiling height, daylight ratio and ventilation ratio from
 * an extracted model, and builds text explaining those values or why none could be derived.
 * Resolve checks a request against the package's measure definition and then hands off to
 * Calculate. Calculate first reuses a single stored room dimension. Failing that, for height it
 * tries finish-face analysis, then ceiling geometry, then the room's own height. For the two
 * ratios it sums qualifying opening areas of windows, doors and curtain panels on exterior walls
 * and divides by room area. MissingWindowNote explains missing ratio inputs, HeightNote labels a
 * height by its calculator, and PanelChoice supplies per-panel opening overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Rules;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Measures
{
    /// <summary>Deterministic helper values for the internal room-legality capability. These are not statutory judgments.</summary>
    public static class RoomLegalAutomatic
    {
        /// <summary>
        /// The Height measure is expressed in "m" and both ratio measures in "number"; Resolve,
        /// Calculate and CreateMeasurement all rely on this pairing.
        /// </summary>
        public const string Height = "room.legal_ceiling_height";
        public const string Daylight = "room.legal_daylight_ratio";
        public const string Ventilation = "room.legal_ventilation_ratio";
        /// <summary>
        /// Picks the label by CalculatorId, and a null measurement or one without a value gets the
        /// "cannot confirm" text. For finish-face results, an absent evidence key casts to null and
        /// formats as empty text.
        /// </summary>
        public static string HeightNote(Measurement? value)
        {
            if (value == null || !value.Value.HasValue) return "천장 높이 확인 불가";
            if (value.CalculatorId == "Room.FinishFaces.AreaWeighted.Reference")
            {
                var e = value.Evidence;
                return $"마감면 면적가중 평균 · {(double?)e?["covered_area_m2"]:0.##}㎡ · 높이 {(double?)e?["minimum_height_m"]:0.###}~{(double?)e?["maximum_height_m"]:0.###}m · 모델 형상 참고값";
            }
            // These calculator ids match the ones Calculate assigns to its ceiling-geometry and
            // room-setting fallbacks; any other id is labelled as model-provided height.
            var source = value.CalculatorId == "Room.CeilingGeometry.Reference" ? "천장 하부 최소높이" : value.CalculatorId == "Room.UnboundedHeight.Reference" ? "Room 설정 높이" : "모델 제공 높이";
            // The diagnostic exists only when ReferenceOnly in Calculate attached the
            // finish-height analysis evidence.
            var diagnostic = (string?)value.Evidence?["finish_height_analysis"]?["diagnostic"];
            return source + " · 참고값" + (diagnostic == null ? "" : " · " + diagnostic);
        }

        /// <summary>
        /// Returns null unless the subject is a room, the measure is supported and defined, and the
        /// definition's canonical unit matches the unit Calculate produces. The default openable
        /// percentage falls back to 25 when the project has no room legal inputs.
        /// </summary>
        public static Measurement? Resolve(MeasureRequest request, EvaluationContext context)
        {
            var definition = context.Package.FindMeasure(request.MeasureId);
            if (!(request.Subject is RoomInfo room) || !RoomLegalInputConfiguration.Supports(request.MeasureId) || definition == null ||
                definition.CanonicalUnit != (request.MeasureId == Height ? "m" : "number")) return null;
            return Calculate(context.Model, room, request.MeasureId,
                context.Project.RoomLegalInputs?.DefaultOpenablePercent ?? 25.0,
                context.PanelOpeningInputs);
        }

        /// <summary>
        /// The checks run in order and the first that applies returns. For ventilation, unresolved
        /// exterior curtain panels take precedence over every window-related message.
        /// </summary>
        public static string? MissingWindowNote(ExtractModel model, RoomInfo room, string? measure = null, double defaultOpenablePercent = 25.0,
            IReadOnlyDictionary<string, bool>? panelOpeningInputs = null)
        {
            if (measure == Ventilation)
            {
                // A panel belongs to the room only when the room UniqueId, document id and link
                // path all match, and its host wall must resolve in the same document and link and
                // be exterior. The percentage becomes a fraction here, so 25 becomes 0.25.
                var missingPanels = model.BuildingParts.Where(p => p.Category == "CurtainPanels" && p.Room == room.Key.UniqueId && p.Key.DocumentId == room.Key.DocumentId && p.Key.LinkPath == room.Key.LinkPath && model.Walls.Any(w => w.Key.DocumentId == p.Key.DocumentId && w.Key.LinkPath == p.Key.LinkPath && w.Key.UniqueId == p.HostWall && w.IsExterior) && PanelOpeningCalculator.Calculate(p, defaultOpenablePercent / 100.0, PanelChoice(p, panelOpeningInputs)) == null).ToList();
                if (missingPanels.Count > 0)
                {
                    // Groups panels by a "family / type" label, where Name stands in for a null
                    // TypeName and blank parts are dropped. Only the first three groups are
                    // listed, each with its count.
                    var names = string.Join(", ", missingPanels.GroupBy(p => string.Join(" / ", new[] { p.FamilyName, p.TypeName ?? p.Name }.Where(n => !string.IsNullOrWhiteSpace(n)))).Take(3).Select(g => $"{g.Key} {g.Count()}개"));
                    return $"외부 커튼월 패널 {missingPanels.Count}개의 개방 정보 미확인 · {names} · 유리 면적만으로 개폐 여부를 판단할 수 없음";
                }
            }
            // Selects exterior panels without a non-null daylight area of Estimated or Validated
            // quality. The list is built for every measure but is only reported for Daylight.
            var panels = model.BuildingParts.Where(p => p.Category == "CurtainPanels" && p.Room == room.Key.UniqueId && p.Key.DocumentId == room.Key.DocumentId && p.Key.LinkPath == room.Key.LinkPath && model.Walls.Any(w => w.Key.DocumentId == p.Key.DocumentId && w.Key.LinkPath == p.Key.LinkPath && w.Key.UniqueId == p.HostWall && w.IsExterior) && !p.Dimensions.Any(d => d.MeasureId == "panel.daylight_area" && d.Value != null && (d.Quality == MeasurementQuality.Estimated || d.Quality == MeasurementQuality.Validated))).ToList();
            if (measure == Daylight && panels.Count > 0)
            {
                // Lists at most three panel element ids with their glazing diagnostic parameter
                // and counts the rest. With five panels, three are listed and the remaining two
                // are summarised as a count.
                return "커튼월 유리 면적 미확인: " + string.Join(", ", panels.Take(3).Select(p => $"패널 {p.Key.ElementId} ({(p.Params.TryGetValue("BIMChecker.GlazingDiagnostic", out var d) ? d : "면적 정보 없음")})")) + (panels.Count > 3 ? $" 외 {panels.Count - 3}개" : "");
            }
            // A null RelationsIncluded flag counts as not extracted.
            if (!model.Project.RelationsIncluded.GetValueOrDefault()) return "창과 Room의 연결 정보가 추출되지 않았습니다.";
            var windows = model.Windows.Where(w => w.Key.DocumentId == room.Key.DocumentId && w.Key.LinkPath == room.Key.LinkPath && w.Room == room.Key.UniqueId).ToList();
            if (windows.Count == 0)
                return "연결된 창 또는 유효면적이 명시된 외부 문을 확인해 주세요. 커튼월·유리문의 전체 크기는 유효면적으로 간주하지 않습니다.";
            // This case covers a window whose host wall is not among the model's walls, such as
            // one hosted by a roof.
            if (windows.Any(w => !model.Walls.Any(wall => wall.Key.DocumentId == w.Key.DocumentId && wall.Key.LinkPath == w.Key.LinkPath && wall.Key.UniqueId == w.HostWall)))
                return "창은 있으나 외벽 연결을 확인하지 못했습니다. 천창·비벽체 호스트를 확인해 주세요.";
            return "창의 외부 접합 여부·면적·개방 정보를 확인해 주세요.";
        }

        /// <summary>
        /// Any ambiguous or invalid contributing input makes the whole result null rather than a
        /// partial sum. The only exception is ventilation panels whose opening cannot be computed.
        /// </summary>
        public static Measurement? Calculate(ExtractModel model, RoomInfo room, string measure, double defaultOpenablePercent = 25.0,
            IReadOnlyDictionary<string, bool>? panelOpeningInputs = null)
        {
            if (!RoomLegalInputConfiguration.Supports(measure)) return null;
            // A stored value on the room takes priority over derivation. If the stored value is
            // not unique, has the wrong unit, is non-finite or is negative, the method returns
            // null with no fallback.
            var existing = room.Dimensions.Where(d => d.MeasureId == measure && d.Value != null).ToList();
            if (existing.Count > 0)
            {
                if (existing.Count != 1 || existing[0].Unit != (measure == Height ? "m" : "number") || !UnitConverter.IsFinite(existing[0].Value!.Value) || existing[0].Value < 0)
                    return null;
                // The returned value is restamped with the current snapshot and reported as
                // Estimated, whatever quality was stored.
                var selected = ProfileEditorService.Copy(existing[0]);
                selected.SnapshotId = model.SnapshotId;
                selected.Quality = MeasurementQuality.Estimated;
                return selected;
            }
            if (measure == Height)
            {
                var finish = RoomFinishHeightCalculator.Analyze(model, room);
                // Both fallbacks below pass through this helper. It creates Evidence if needed,
                // attaches the finish analysis under finish_height_analysis for HeightNote, and
                // adds the CeilingHeightReferenceOnly reason.
                Measurement ReferenceOnly(Measurement value) { (value.Evidence ??= new JObject())["finish_height_analysis"] = finish.Evidence; value.Reasons.Add("CeilingHeightReferenceOnly"); return value; }
                // A finish-face result is returned as produced, without the reference-only
                // marking.
                if (finish.Measurement != null) return finish.Measurement;
                var spatial = model.SpatialGeometry;
                // Spatial geometry is used only when it comes from the same snapshot and uses an
                // absolute elevation basis.
                if (spatial != null && spatial.SnapshotId == model.SnapshotId && spatial.ElevationBasis == "absolute")
                {
                    // Restricts overheads to keys that begin with the room's document id and link
                    // path. A null link path concatenates as empty, which gives "docId//".
                    var prefix = room.Key.DocumentId + "/" + room.Key.LinkPath + "/";
                    var ceilings = spatial.Overheads.Where(o => o.Kind == "ceiling" && o.Key.StartsWith(prefix, StringComparison.Ordinal)).ToList();
                    if (ceilings.Count > 0)
                    {
                        // Builds a snapshot holding only the filtered ceilings, then computes
                        // clearance for this room on a grid of resolution 0.15.
                        var r = Spatial.ClearHeightCalculator.Compute(new Spatial.SpatialSnapshot { SnapshotId = spatial.SnapshotId, ElevationBasis = spatial.ElevationBasis, Spaces = spatial.Spaces, Overheads = ceilings, Inputs = spatial.Inputs }, room.Key.ToString(), new Spatial.GridSpec { Resolution = 0.15 });
                        // Only a finite, positive value that is neither Missing nor Conflicting is
                        // accepted; otherwise control falls through to the room's own height.
                        if (r.Quality != MeasurementQuality.Missing && r.Quality != MeasurementQuality.Conflicting && r.Value != null && UnitConverter.IsFinite(r.Value.Value) && r.Value.Value > 0)
                        {
                            var geometric = r.ToMeasurement(model.SnapshotId);
                            geometric.MeasureId = Height; geometric.Quality = MeasurementQuality.Estimated; geometric.CalculatorId = "Room.CeilingGeometry.Reference";
                            geometric.Evidence["note"] = "모델 천장 하부의 최소 높이 참고값. 경계상자·격자 근사이며 법정 면적가중 평균 반자높이와 다릅니다.";
                            geometric.Evidence["room_setting_height"] = room.Height;
                            return ReferenceOnly(geometric);
                        }
                    }
                }
                // The last resort is the room's set height, which must be finite and positive.
                if (!UnitConverter.IsFinite(room.Height) || room.Height <= 0) return null;
                var roomSetting = CreateMeasurement(model, room, measure, room.Height, "Room.UnboundedHeight.Reference", new[] { room.Key.ToString() });
                // Overrides the Geometry source that CreateMeasurement assigns.
                roomSetting.Source = MeasurementSource.BuiltIn;
                return ReferenceOnly(roomSetting);
            }
            // Area is the divisor of the ratio, so it must be finite and positive, and room
            // relations must have been extracted.
            if (!UnitConverter.IsFinite(room.Area) || room.Area <= 0 || !model.Project.RelationsIncluded.GetValueOrDefault()) return null;
            var windows = model.Windows.Where(w => w.Key.DocumentId == room.Key.DocumentId && w.Key.LinkPath == room.Key.LinkPath && w.Room == room.Key.UniqueId).ToList();
            var doorMeasure = measure == Daylight ? "door.daylight_area" : "door.openable_area";
            // A door counts on either side of the room, but only if it carries the
            // measure-specific declared area. Panels are collected here before any host-wall
            // check.
            var doors = model.Doors.Where(d => d.Key.DocumentId == room.Key.DocumentId && d.Key.LinkPath == room.Key.LinkPath && (d.FromRoom == room.Key.UniqueId || d.ToRoom == room.Key.UniqueId) && d.Dimensions.Any(x => x.MeasureId == doorMeasure)).ToList();
            var panels = model.BuildingParts.Where(p => p.Category == "CurtainPanels" && p.Room == room.Key.UniqueId && p.Key.DocumentId == room.Key.DocumentId && p.Key.LinkPath == room.Key.LinkPath).ToList();
            if (windows.Count == 0 && doors.Count == 0 && panels.Count == 0) return null;
            var externalWindows = new List<WindowInfo>();
            foreach (var window in windows)
            {
                // A window whose host wall cannot be found aborts the calculation. Windows on
                // interior walls are dropped silently.
                var host = model.Walls.FirstOrDefault(w => w.Key.DocumentId == window.Key.DocumentId && w.Key.LinkPath == window.Key.LinkPath && w.Key.UniqueId == window.HostWall);
                if (host == null) return null;
                if (host.IsExterior) externalWindows.Add(window);
            }
            windows = externalWindows;
            var areas = new List<double>();
            var windowOpenings = new JArray();
            var windowAreas = new JArray();
            var doorAreas = new JArray();
            var doorKeys = new List<string>();
            foreach (var door in doors)
            {
                // A door is skipped unless exactly one distinct non-empty room is named. A door
                // connecting two rooms is skipped, while one naming this room on both sides still
                // counts.
                if (new[] { door.FromRoom, door.ToRoom }.Where(s => !string.IsNullOrEmpty(s)).Distinct().Count() != 1)
                    continue;
                var host = model.Walls.FirstOrDefault(w => w.Key.DocumentId == door.Key.DocumentId && w.Key.LinkPath == door.Key.LinkPath && w.Key.UniqueId == door.HostWall);
                if (host == null) return null;
                if (!host.IsExterior) continue;
                var doorPoints = door.Dimensions.Where(x => x.MeasureId == doorMeasure).ToList();
                // The declared door area must be a single m2 value that is finite, non-negative,
                // and neither Missing nor Conflicting; otherwise the method returns null.
                if (doorPoints.Count != 1 || doorPoints[0].Unit != "m2" || doorPoints[0].Value == null ||
                    doorPoints[0].Quality == MeasurementQuality.Conflicting || doorPoints[0].Quality == MeasurementQuality.Missing || !UnitConverter.IsFinite(doorPoints[0].Value!.Value) || doorPoints[0].Value < 0)
                    return null;
                areas.Add(doorPoints[0].Value!.Value);
                doorKeys.Add(door.Key.ToString());
                doorAreas.Add(JObject.FromObject(doorPoints[0]));
            }
            var panelAreas = new JArray();
            var panelKeys = new List<string>();
            var unresolvedPanelKeys = new JArray();
            foreach (var panel in panels)
            {
                var host = model.Walls.FirstOrDefault(w => w.Key.DocumentId == panel.Key.DocumentId && w.Key.LinkPath == panel.Key.LinkPath && w.Key.UniqueId == panel.HostWall);
                if (host == null) return null;
                if (!host.IsExterior) continue;
                // For ventilation, a panel whose opening cannot be computed is recorded as
                // unresolved and skipped instead of aborting the calculation.
                if (measure == Ventilation)
                {
                    var choice = PanelChoice(panel, panelOpeningInputs);
                    var opening = PanelOpeningCalculator.Calculate(panel, defaultOpenablePercent / 100.0, choice);
                    if (opening == null || opening.Value == null) { unresolvedPanelKeys.Add(panel.Key.ToString()); continue; }
                    areas.Add(opening.Value.Value);
                    panelKeys.Add(panel.Key.ToString());
                    panelAreas.Add(JObject.FromObject(opening));
                    continue;
                }
                // For the other measure, each exterior panel needs exactly one valid daylight
                // area, or the method returns null.
                var points = panel.Dimensions.Where(d => d.MeasureId == "panel.daylight_area").ToList();
                if (points.Count != 1 || points[0].Unit != "m2" || points[0].Value == null ||
                    points[0].Quality == MeasurementQuality.Missing || points[0].Quality == MeasurementQuality.Conflicting ||
                    !UnitConverter.IsFinite(points[0].Value!.Value) || points[0].Value < 0) return null;
                areas.Add(points[0].Value!.Value);
                panelKeys.Add(panel.Key.ToString());
                panelAreas.Add(JObject.FromObject(points[0]));
            }
            // Unresolved panels do not count as contributors here. At this point windows holds
            // only the exterior windows.
            if (windows.Count == 0 && doorKeys.Count == 0 && panelKeys.Count == 0) return null;
            foreach (var w in windows)
            {
                if (measure == Ventilation)
                {
                    // A window whose opening cannot be computed aborts the ventilation
                    // calculation.
                    var opening = WindowOpeningCalculator.Calculate(w, defaultOpenablePercent / 100.0);
                    if (opening == null || opening.Value == null) return null;
                    areas.Add(opening.Value.Value);
                    windowOpenings.Add(JObject.FromObject(opening));
                    continue;
                }
                var areaCode = measure == Daylight ? "window.daylight_area" : "window.openable_area";
                var points = w.Dimensions.Where(d => d.MeasureId == areaCode).ToList();
                // With no declared daylight area, a window's daylight area falls back to width ×
                // height when both are finite and positive. A 1.2 × 1.5 window, for example, adds
                // 1.8. That product is not recorded in the evidence arrays.
                if (points.Count == 0)
                {
                    if (measure == Daylight && w.Width > 0 && w.Height > 0 && UnitConverter.IsFinite(w.Width) && UnitConverter.IsFinite(w.Height)) areas.Add(w.Width * w.Height);
                    else return null;
                    continue;
                }
                if (points.Count != 1 || points[0].Unit != "m2" || points[0].Value == null ||
                    points[0].Quality == MeasurementQuality.Conflicting || points[0].Quality == MeasurementQuality.Missing || !UnitConverter.IsFinite(points[0].Value!.Value) || points[0].Value < 0) return null;
                areas.Add(points[0].Value!.Value);
                windowAreas.Add(JObject.FromObject(points[0]));
            }
            // Windows of 1.8 and a door of 2.0 give a total of 3.8; over a 19 m² room that is a
            // ratio of 0.2.
            var total = areas.Sum();
            if (!UnitConverter.IsFinite(total) || !UnitConverter.IsFinite(total / room.Area)) return null;
            // When some panels are unresolved, a zero total returns null instead of being reported
            // as a definite zero.
            if (unresolvedPanelKeys.Count > 0 && total <= 0) return null;
            var m = CreateMeasurement(model, room, measure,
                total / room.Area,
                measure == Daylight ? "Room.WindowAreaRatio.Reference" : "Room.OpenableAreaRatio.Reference",
                new[] { room.Key.ToString() }.Concat(windows.Select(w => w.Key.ToString())).Concat(doorKeys).Concat(panelKeys));
            // The panel evidence key depends on the measure: glazing areas for daylight, opening
            // areas for ventilation.
            m.Evidence[measure == Daylight ? "panel_glazing_areas" : "panel_opening_areas"] = panelAreas;
            m.Evidence["window_daylight_areas"] = windowAreas;
            m.Evidence["door_declared_areas"] = doorAreas;
            if (measure == Ventilation) m.Evidence["window_openings"] = windowOpenings;
            // Ventilation results carry version 1.1, while everything else keeps the 1.0 set by
            // CreateMeasurement.
            if (measure == Ventilation) m.CalculatorVersion = "1.1";
            // A partial sum is flagged with a reason and the unresolved panel keys, so consumers
            // can withhold a final ventilation judgment.
            if (unresolvedPanelKeys.Count > 0)
            {
                m.Reasons.Add("OpeningAreaPartial");
                m.Evidence["unresolved_panel_keys"] = unresolvedPanelKeys;
                m.Evidence["note"] = "확인 가능한 개방면적의 부분 합계. 미확인 패널은 0으로 확정하지 않았으며 전체 환기 적합 판정은 보류합니다.";
            }
            return m;
        }

        /// <summary>
        /// Produces an Estimated, Geometry-sourced measurement whose raw value equals its value, in
        /// the unit tied to the measure. The default method and note are written into Evidence, and
        /// callers may overwrite them.
        /// </summary>
        private static Measurement CreateMeasurement(ExtractModel model, RoomInfo room, string measure, double value, string method, IEnumerable<string> keys)
        {
            var unit = measure == Height ? "m" : "number";
            return new Measurement
            {
                MeasureId = measure,
                SubjectKey = room.Key.ToString(),
                Value = value,
                Unit = unit,
                RawValue = value,
                RawUnit = unit,
                Source = MeasurementSource.Geometry,
                Quality = MeasurementQuality.Estimated,
                CalculatorId = method,
                CalculatorVersion = "1.0",
                SnapshotId = model.SnapshotId,
                SourceElementKeys = keys.ToList(),
                Evidence = new JObject { ["method"] = method, ["note"] = "참고 계산값: 법규상 유효 치수 확인 필요" }
            };
        }

        /// <summary>
        /// Looks up an override by the panel key's string form and yields null when there are no
        /// inputs or no entry for that key.
        /// </summary>
        private static bool? PanelChoice(BuildingPartInfo panel, IReadOnlyDictionary<string, bool>? inputs)
            => inputs != null && inputs.TryGetValue(panel.Key.ToString(), out var value) ? value : (bool?)null;
    }
}
