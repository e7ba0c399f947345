/*
 * Fills an element's info record with measurements and yes/no condition facts read from a Revit
 * element, its type, its document and its geometry. Capture resolves the type once. Its local
 * helpers then add typed values, built-in parameter readings, declared number facts and yes/no
 * facts to the shared info lists, using the captured element, type and snapshot id. The category
 * or class of the element picks which blocks run. Project and room records return early, and every
 * other element reaching the end also gets a mesh-based envelope fallback. Later blocks often look
 * for records that earlier blocks added, so the order of the steps matters.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;

namespace BIMChecker.Revit.Extractor
{
    internal static class RevitDimensionExtractor
    {
        /// <summary>
        /// Appends to info.Dimensions and info.ConditionFacts and never removes from them, so
        /// repeated calls add further records. The snapshot id is stamped on every record that the
        /// helpers create.
        /// </summary>
        internal static void Capture(Element element, ElementInfo info, string snapshot)
        {
            // A curtain Panel takes its type from PanelType; every other element is looked up
            // through its type id. typeElement can be null, and each later use of it is guarded.
            Element? typeElement = element is Panel panel ? panel.PanelType : element.Document.GetElement(element.GetTypeId());
            if (typeElement is not null)
            {
                // The null-coalescing assignments keep any type or family name the caller has
                // already set, and only fill the gaps from the type.
                info.TypeName ??= typeElement.Name;
                info.FamilyName ??= (typeElement as ElementType)?.FamilyName;
            }

            // Records one converted value. Value and RawValue are the same number because callers
            // convert first. NaN, infinite and negative inputs are dropped without any record,
            // while zero is kept. Quality is Validated unless estimated is set, and the method
            // name is stored both as CalculatorId and in Evidence.
            void ProvideTypedValue(string id, double value, string unit, MeasurementSource source, string method, bool estimated = false)
            {
                if (!UnitConverter.IsFinite(value) || value < 0) return;
                info.Dimensions.Add(new Measurement
                {
                    MeasureId = id, SubjectKey = info.Key.ToString(), Value = value, Unit = unit,
                    RawValue = value, RawUnit = unit, Source = source,
                    Quality = estimated ? MeasurementQuality.Estimated : MeasurementQuality.Validated,
                    CalculatorId = method, CalculatorVersion = "1.0", SnapshotId = snapshot,
                    SourceElementKeys = { info.Key.ToString() },
                    Evidence = new Newtonsoft.Json.Linq.JObject { ["method"] = method, ["estimated"] = estimated }
                });
            }

            // Reads a built-in parameter from the instance first and then from the type. A missing
            // or non-double parameter gives a Missing record with reason EmptyValue. A double
            // whose data type does not match the unit's spec gives no record at all.
            void CaptureBuiltInParameter(string id, string unit, BuiltInParameter bip, bool estimated = false)
            {
                // get_Parameter can return a parameter that exists but has no value, so HasValue
                // is checked as well as null before falling back to the type.
                Parameter? parameter = element.get_Parameter(bip);
                if (parameter is null || !parameter.HasValue) parameter = typeElement?.get_Parameter(bip);
                // Width and height for doors and windows fall back to the family's
                // FAMILY_WIDTH_PARAM/FAMILY_HEIGHT_PARAM read from the element and then its type;
                // bip is reassigned so the recorded method names the parameter actually used.
                if ((parameter is null || !parameter.HasValue)
                    && (id == "door.nominal_width" || id == "window.width" || id == "door.height" || id == "window.height"))
                {
                    // The id suffix picks the fallback: "door.height" and "window.height" use
                    // FAMILY_HEIGHT_PARAM, and both width ids use FAMILY_WIDTH_PARAM.
                    var fallback = id.EndsWith("height") ? BuiltInParameter.FAMILY_HEIGHT_PARAM : BuiltInParameter.FAMILY_WIDTH_PARAM;
                    parameter = element.get_Parameter(fallback);
                    if (parameter is null || !parameter.HasValue)
                        parameter = element.Document.GetElement(element.GetTypeId())?.get_Parameter(fallback);
                    bip = fallback;
                }
                // A Missing record here has no Value, which is what the later wall.length check
                // relies on when it looks for a record with a value.
                if (parameter is null || !parameter.HasValue || parameter.StorageType != StorageType.Double)
                {
                    info.Dimensions.Add(new Measurement { MeasureId = id, SubjectKey = info.Key.ToString(), Unit = unit,
                        SnapshotId = snapshot, Quality = MeasurementQuality.Missing, Reasons = { "EmptyValue" } });
                    return;
                }
                // Only "m2" and "m3" are told apart; every other unit string, including "m", is
                // treated as a length.
                var spec = unit == "m2" ? SpecTypeId.Area : unit == "m3" ? SpecTypeId.Volume : SpecTypeId.Length;
                if (parameter.Definition.GetDataType() != spec) return;
                var target = unit == "m2" ? UnitTypeId.SquareMeters : unit == "m3" ? UnitTypeId.CubicMeters : UnitTypeId.Meters;
                // Converts from Revit internal units to the target SI unit; for example, an
                // internal length of 10 ft becomes 3.048 m.
                ProvideTypedValue(id, UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), target), unit,
                    MeasurementSource.BuiltIn, bip.ToString(), estimated);
            }

            // Reads a declared number under any of several parameter names. The instance is tried
            // first, and the type only when the instance has no valued match under any name, so
            // instance and type values are never mixed. Agreeing values give one Estimated
            // MappedParameter record, disagreement gives Conflicting, and no match gives no
            // record.
            void CaptureTrustedNumberFact(string id, string unit, double factor, params string[] names)
            {
                // Distinct collapses a parameter that matched under more than one name, so it is
                // not counted twice against the agreement check.
                var parameters = names.SelectMany(n => element.GetParameters(n)).Where(p => p.HasValue).Distinct().ToList();
                if (parameters.Count == 0)
                {
                    var type = typeElement;
                    if (type is not null)
                        parameters = names.SelectMany(n => type.GetParameters(n)).Where(p => p.HasValue).Distinct().ToList();
                }
                if (parameters.Count == 0) return;
                // The unit picks the required data type: "m2" needs Area, "m" needs Length, and
                // anything else needs Number.
                var spec = unit == "m2" ? SpecTypeId.Area : unit == "m" ? SpecTypeId.Length : SpecTypeId.Number;
                var values = new System.Collections.Generic.List<double>();
                foreach (var parameter in parameters)
                {
                    // Break rather than continue: the first parameter of the wrong storage, data
                    // type, range or sign stops collection, and the count check below turns that
                    // into a Conflicting record.
                    if (parameter.StorageType != StorageType.Double) break;
                    if (parameter.Definition.GetDataType() != spec) break;
                    double value = parameter.AsDouble();
                    // Number-unit values stay raw, while lengths and areas are converted from
                    // internal units before the factor is applied.
                    if (unit != "number")
                        value = UnitUtils.ConvertFromInternalUnits(value, unit == "m2" ? UnitTypeId.SquareMeters : UnitTypeId.Meters);
                    value *= factor;
                    if (!UnitConverter.IsFinite(value) || value < 0) break;
                    // A "number" fact is read as a ratio, so anything above 1 after the factor is
                    // rejected; a percent of 45 read without the 0.01 factor would stop here.
                    if (unit == "number" && value > 1) break;
                    values.Add(value);
                }
                // A mismatch, or any parameter rejected by the loop's early break, leaves values
                // shorter than parameters, so one bad parameter marks the whole fact Conflicting
                // instead of dropping it silently; values agreeing within 1e-9 count as the same.
                if (values.Count != parameters.Count || values.Any(v => Math.Abs(v - values[0]) > 1e-9))
                {
                    info.Dimensions.Add(new Measurement
                    {
                        MeasureId = id, SubjectKey = info.Key.ToString(), Unit = unit, SnapshotId = snapshot,
                        Quality = MeasurementQuality.Conflicting, Reasons = { "OpeningParameterConflictOrInvalidUnit" },
                        Evidence = new Newtonsoft.Json.Linq.JObject
                        {
                            ["parameters"] = new Newtonsoft.Json.Linq.JArray(parameters.Select(p => p.Definition.Name))
                        }
                    });
                    return;
                }
                // The method string joins the names of the parameters actually used with " / ", so
                // the record shows which parameters supplied the value.
                ProvideTypedValue(id, values[0], unit, MeasurementSource.MappedParameter,
                    string.Join(" / ", parameters.Select(p => p.Definition.Name)), true);
            }

            // Builds a yes/no condition fact from one named parameter on the instance, or on the
            // element's type when the instance has none with a value. Facts go to ConditionFacts,
            // not Dimensions, and no parameter means no fact at all.
            void CaptureTrustedYesNoFact(string id, string name)
            {
                var parameters = element.GetParameters(name).Where(p => p.HasValue).ToList();
                if (parameters.Count == 0)
                {
                    // The type is fetched again through GetTypeId here instead of reusing
                    // typeElement; a missing type yields an empty list.
                    parameters = element.Document.GetElement(element.GetTypeId())?
                        .GetParameters(name).Where(p => p.HasValue).ToList() ?? new System.Collections.Generic.List<Parameter>();
                }
                if (parameters.Count == 0) return;
                // Every matching parameter must be an Integer YesNo holding 0 or 1, and all must
                // agree; otherwise the fact is kept with a null value and Quality Conflicting
                // rather than being skipped.
                bool consistent = parameters.All(p => p.StorageType == StorageType.Integer
                    && p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo
                    && (p.AsInteger() == 0 || p.AsInteger() == 1));
                // For example, two valid parameters reading 1 and 0 pass the type check but fail
                // here, so the fact is Conflicting with a null value.
                if (consistent) consistent = parameters.Select(p => p.AsInteger()).Distinct().Count() == 1;
                // ConditionFacts is created lazily, so it stays null for elements where no yes/no
                // fact is ever found.
                info.ConditionFacts ??= new System.Collections.Generic.List<Measurement>();
                var fact = new Measurement
                {
                    MeasureId = id, SubjectKey = info.Key.ToString(), SnapshotId = snapshot, Unit = "number",
                    Value = consistent ? parameters[0].AsInteger() : null,
                    Quality = consistent ? MeasurementQuality.Validated : MeasurementQuality.Conflicting,
                    Source = MeasurementSource.BuiltIn,
                    ParameterIdentity = name
                };
                // SourceElementKeys is added to after the initializer, which relies on the
                // Measurement constructor creating that list.
                fact.SourceElementKeys.Add(info.Key.ToString());
                fact.Evidence = new Newtonsoft.Json.Linq.JObject
                {
                    ["source"] = "explicit typed YesNo parameter",
                    ["parameter"] = name
                };
                // A consistent fact gets an empty Reasons list, replacing any default; an
                // inconsistent one gets the single reason ConditionParameterConflict.
                fact.Reasons = consistent
                    ? new System.Collections.Generic.List<string>()
                    : new System.Collections.Generic.List<string> { "ConditionParameterConflict" };
                info.ConditionFacts.Add(fact);
            }

            // These two extractors run before any capture in this method and take the element, and
            // for windows the resolved type, directly.
            if (info is BuildingPartInfo floorPart && floorPart.Category == "Floors")
                FloorHeatingExtractor.Capture(element, floorPart);
            if (info is WindowInfo window)
                FirefighterGlazingExtractor.Capture(element, typeElement, window);
            // A CurtainPanel references a shared Panel type rather than an editable FamilyInstance.
            if (info is BuildingPartInfo { Category: "CurtainPanels" } panelInfo && typeElement is not null)
                panelInfo.PanelTypeKey = new ElementKey { DocumentId = info.Key.DocumentId, LinkPath = info.Key.LinkPath, UniqueId = typeElement.UniqueId }.ToString();
            // Each Numbers entry is a tuple used as: Item1 category filter, Item2 measure id,
            // Item3 unit, Item4 parameter name. Only entries that Includes accepts for this
            // category are read.
            foreach (var numeric in BIMChecker.Core.Measures.AdditionalMeasureInputs.Numbers
                .Where(n => BIMChecker.Core.Measures.AdditionalMeasureInputs.Includes(n.Item1, info.Category)))
            {
                // Every valued instance parameter under the name becomes one entry. A wrong
                // storage or data type becomes a null entry rather than being filtered out, so
                // Resolve sees both rejected and accepted readings.
                var raw = element.GetParameters(numeric.Item4).Where(p => p.HasValue).Select(p =>
                {
                    var type = p.Definition.GetDataType();
                    // "ea" counts accept only Integer storage with the Integer data type; any
                    // other unit needs Double storage, and "m" and "m2" are converted to SI.
                    if (numeric.Item3 == "ea" && p.StorageType == StorageType.Integer && type == SpecTypeId.Int.Integer) return (double?)p.AsInteger();
                    if (p.StorageType != StorageType.Double) return null;
                    if (numeric.Item3 == "m") return type == SpecTypeId.Length ? (double?)UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Meters) : null;
                    if (numeric.Item3 == "m2") return type == SpecTypeId.Area ? (double?)UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.SquareMeters) : null;
                    // Any unit other than "ea", "m" or "m2" falls through to a raw Number reading
                    // without conversion.
                    return type == SpecTypeId.Number ? (double?)p.AsDouble() : null;
                }).ToList();
                // Mirrors the instance mapping on the type; with no type the list is empty, not
                // null.
                var typed = typeElement?.GetParameters(numeric.Item4).Where(p => p.HasValue).Select(p =>
                {
                    var type = p.Definition.GetDataType();
                    if (numeric.Item3 == "ea" && p.StorageType == StorageType.Integer && type == SpecTypeId.Int.Integer) return (double?)p.AsInteger();
                    if (p.StorageType != StorageType.Double) return null;
                    if (numeric.Item3 == "m") return type == SpecTypeId.Length ? (double?)UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Meters) : null;
                    if (numeric.Item3 == "m2") return type == SpecTypeId.Area ? (double?)UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.SquareMeters) : null;
                    return type == SpecTypeId.Number ? (double?)p.AsDouble() : null;
                }).ToList() ?? new System.Collections.Generic.List<double?>();
                var measurement = BIMChecker.Core.Measures.AdditionalMeasureInputs.Resolve(numeric.Item2, numeric.Item3, raw, typed, info, snapshot);
                if (measurement is not null)
                {
                    // Resolve's record is tagged with the parameter name it was fed, and nothing
                    // is added when Resolve returns null.
                    measurement.ParameterIdentity = numeric.Item4;
                    info.Dimensions.Add(measurement);
                }
            }
            // Each ConditionFlags entry supplies a category filter, a fact id and a parameter
            // name, and goes through the same yes/no path as the fixed flags below.
            foreach (var flag in BIMChecker.Core.Measures.AdditionalMeasureInputs.ConditionFlags
                .Where(c => BIMChecker.Core.Measures.AdditionalMeasureInputs.Includes(c.Item1, info.Category)))
                CaptureTrustedYesNoFact(flag.Item2, flag.Item3);
            // The project information element only carries site and building facts; the return at
            // the end of this block skips every element block and the geometry fallback.
            if (info.Category == "Project")
            {
                // Each fact accepts a BIMChecker_ name first and then English or Korean
                // alternatives, and all of them must agree if more than one is present.
                CaptureTrustedNumberFact("building.footprint_area", "m2", 1.0, "BIMChecker_BuildingFootprintArea", "건축면적");
                CaptureTrustedNumberFact("building.gross_area", "m2", 1.0, "BIMChecker_GrossFloorArea", "GrossFloorArea", "연면적");
                CaptureTrustedNumberFact("building.floor_area_ratio_area", "m2", 1.0, "BIMChecker_FloorAreaRatioArea", "용적률 산정 연면적");
                CaptureTrustedNumberFact("site.area", "m2", 1.0, "BIMChecker_SiteArea", "SiteArea", "대지면적");
                CaptureTrustedNumberFact("building.height", "m", 1.0, "BIMChecker_LegalBuildingHeight", "법정 건축물 높이");
                CaptureTrustedNumberFact("site.road_width", "m", 1.0, "BIMChecker_RoadWidth", "접도 도로 너비");
                CaptureTrustedNumberFact("site.road_frontage_length", "m", 1.0, "BIMChecker_RoadFrontageLength", "도로 접도 길이");
                CaptureTrustedNumberFact("site.setback_from_building_line", "m", 1.0, "BIMChecker_BuildingLineSetback", "건축선 이격거리");
                CaptureTrustedNumberFact("site.setback_from_adjacent_lot", "m", 1.0, "BIMChecker_AdjacentLotSetback", "인접대지경계선 이격거리");
                CaptureTrustedNumberFact("site.north_setback", "m", 1.0, "BIMChecker_NorthSetback", "정북방향 이격거리");
                // Runs only when no declared site area was captured, including a Conflicting
                // record, which counts as present and blocks this reference value.
                if (!info.Dimensions.Any(x => x.MeasureId == "site.area"))
                {
                    // Revit 내장 대지 경계 면적은 모델의 법정 대지 범위·도로 공제·분할 여부를 판단하지 않는다.
                    var lots = new FilteredElementCollector(element.Document).OfClass(typeof(PropertyLine))
                        .Cast<PropertyLine>().ToList();
                    // The PROPERTY_AREA reference is read only when the document has exactly one
                    // PropertyLine; with none or several, areaParameter stays null and the record
                    // becomes Missing.
                    var areaParameter = lots.Count == 1 ? lots[0].get_Parameter(BuiltInParameter.PROPERTY_AREA) : null;
                    double? propertyArea = areaParameter?.HasValue == true && areaParameter.StorageType == StorageType.Double &&
                                   areaParameter.Definition.GetDataType() == SpecTypeId.Area
                        ? UnitUtils.ConvertFromInternalUnits(areaParameter.AsDouble(), UnitTypeId.SquareMeters)
                        : null;
                    // A zero area is treated like an absent one, so the record is Missing, not
                    // Estimated.
                    bool finite = propertyArea.HasValue && UnitConverter.IsFinite(propertyArea.Value) && propertyArea.Value > 0;
                    // This site.area record is added in every case, carrying a value and Estimated
                    // quality only when finite; its reason tells whether the boundary was
                    // unconfirmed, ambiguous (more than one line) or missing (none, or an unusable
                    // area).
                    info.Dimensions.Add(new Measurement
                    {
                        MeasureId = "site.area", SubjectKey = info.Key.ToString(), Unit = "m2",
                        Value = finite ? propertyArea : null,
                        RawValue = finite ? areaParameter!.AsDouble() : null,
                        RawUnit = "revit_internal:area",
                        Source = MeasurementSource.BuiltIn,
                        Quality = finite ? MeasurementQuality.Estimated : MeasurementQuality.Missing,
                        CalculatorId = "Site.PropertyLine.Reference", CalculatorVersion = "1.0", SnapshotId = snapshot,
                        ParameterIdentity = "PROPERTY_AREA",
                        SourceElementKeys = lots.Select(x => new ElementKey { DocumentId = info.Key.DocumentId, UniqueId = x.UniqueId }.ToString()).ToList(),
                        Reasons = { finite ? "SiteLegalBoundaryUnconfirmed" : lots.Count > 1 ? "SiteBoundaryAmbiguous" : "SiteBoundaryMissing" },
                        Evidence = new Newtonsoft.Json.Linq.JObject
                        {
                            ["host_property_line_count"] = lots.Count,
                            ["method"] = "single host PropertyLine PROPERTY_AREA",
                            ["note"] = "모델의 대지 경계 면적 참고값. 법정 대지 범위·도로 공제·분할 여부 확인 전 확정값이 아닙니다."
                        }
                    });
                }
                // Any listed id with no record at all gets a Missing placeholder, so downstream
                // checks always find every project measure. The unit is m2 for ids ending in
                // "area" and m otherwise. A Conflicting record counts as present and is left
                // untouched.
                foreach (var id in new[] {"building.footprint_area","building.gross_area","building.floor_area_ratio_area","site.area",
                    "building.height","site.road_width","site.road_frontage_length",
                    "site.setback_from_building_line","site.setback_from_adjacent_lot","site.north_setback","site.passage_clear_width"})
                    if (!info.Dimensions.Any(x => x.MeasureId == id))
                        info.Dimensions.Add(new Measurement { MeasureId = id, SubjectKey = info.Key.ToString(),
                            Unit = id.EndsWith("area") ? "m2" : "m", Quality = MeasurementQuality.Missing });
                return;
            }
            // Windows get the "window." prefix and curtain panels "panel.", so both share one set
            // of opening rules under separate measure ids.
            if (info is WindowInfo || info.Category == "CurtainPanels")
            {
                string openingPrefix = info is WindowInfo ? "window." : "panel.";
                if (info.Category == "CurtainPanels")
                {
                    // The panel area is the host's computed area marked estimated; a curtain
                    // panel's area is not a separate legal opening figure.
                    CaptureBuiltInParameter("panel.area", "m2", BuiltInParameter.HOST_AREA_COMPUTED, true);
                }
                // toggles collects one openable vote per flag found, and conflict marks any name
                // that is ambiguous or has the wrong parameter type.
                var toggles = new System.Collections.Generic.List<bool>(); bool conflict = false;
                foreach (string name in new[] { "BIMChecker_IsOpenable", "Operable", "Openable", "개폐가능", "개폐 가능", "열림 가능",
                    "Fixed", "Fixed Panel", "고정창", "고정 패널",
                    "Top Hung Casement", "Bottom Hung Casement", "Casement Pivot" })
                {
                    var parameters = element.GetParameters(name).Where(p => p.HasValue).ToList();
                    if (parameters.Count == 0)
                    {
                        parameters = typeElement?
                            .GetParameters(name).Where(p => p.HasValue).ToList() ?? new System.Collections.Generic.List<Parameter>();
                    }
                    // A name counts only when exactly one valued Integer YesNo parameter carries
                    // it; two or more, or a non-YesNo type, set conflict instead of voting.
                    if (parameters.Count == 1 && parameters[0].StorageType == StorageType.Integer
                        && parameters[0].Definition.GetDataType() == SpecTypeId.Boolean.YesNo)
                    {
                        string[] fixedNames = { "Fixed", "Fixed Panel", "고정창", "고정 패널" };
                        if (fixedNames.Contains(name))
                        {
                            // A set fixed flag votes not openable, while a cleared fixed flag
                            // casts no vote at all.
                            if (parameters[0].AsInteger() != 0) toggles.Add(false);
                            continue;
                        }
                        string[] operableNames = { "BIMChecker_IsOpenable", "Operable", "Openable", "개폐가능", "개폐 가능", "열림 가능" };
                        if (operableNames.Contains(name))
                        {
                            // Explicit openable flags vote their own value either way, so 0 votes
                            // false.
                            toggles.Add(parameters[0].AsInteger() != 0);
                            continue;
                        }
                        // The remaining casement and pivot names only vote openable when set.
                        if (parameters[0].AsInteger() != 0) toggles.Add(true);
                    }
                    else if (parameters.Count > 0) conflict = true;
                }
                // For example, Operable = 1 with Fixed = 1 gives votes {true, false}, so
                // is_openable becomes Conflicting, while Operable = 0 alone gives an estimated 0.
                if (toggles.Count > 0 || conflict)
                {
                    // All votes must agree; a mix of true and false, or any conflicting name,
                    // records Conflicting with no value.
                    if (!conflict && toggles.Distinct().Count() == 1)
                        ProvideTypedValue($"{openingPrefix}is_openable", toggles[0] ? 1 : 0, "number",
                            MeasurementSource.MappedParameter, "Declared opening flags", true);
                    else info.Dimensions.Add(new Measurement { MeasureId = $"{openingPrefix}is_openable", Unit = "number",
                        Quality = MeasurementQuality.Conflicting, Reasons = { "OpeningFlagsConflict" } });
                }
                // Daylight area is read from declared parameters only for windows; panels skip it.
                if (info is WindowInfo) CaptureTrustedNumberFact($"{openingPrefix}daylight_area", "m2", 1.0,
                    "BIMChecker_LegalDaylightArea", "유효채광면적", "유효 채광 면적");
                CaptureTrustedNumberFact($"{openingPrefix}openable_area", "m2", 1.0,
                    "BIMChecker_OpenableArea", "Openable Area", "OpenableArea", "Net Openable Area",
                    "유효개방면적", "유효 개방 면적", "개방가능면적", "개방 가능 면적");
                CaptureTrustedNumberFact($"{openingPrefix}clear_opening_width", "m", 1.0,
                    "BIMChecker_ClearOpeningWidth", "Clear Opening Width", "유효 개방 폭", "유효개방폭");
                CaptureTrustedNumberFact($"{openingPrefix}clear_opening_height", "m", 1.0,
                    "BIMChecker_ClearOpeningHeight", "Clear Opening Height", "유효 개방 높이", "유효개방높이");
                // The ratio is a "number" fact, so declared values above 1 are rejected, and the
                // percent names below are tried only when nothing was recorded here.
                CaptureTrustedNumberFact($"{openingPrefix}openable_ratio", "number", 1.0,
                    "BIMChecker_OpenableRatio", "Openable Ratio", "OpenableRatio");
                // The percent form is read only when no ratio record exists; a Conflicting ratio
                // still blocks it, and the 0.01 factor turns 45 into 0.45.
                if (!info.Dimensions.Any(d => d.MeasureId == $"{openingPrefix}openable_ratio"))
                    CaptureTrustedNumberFact($"{openingPrefix}openable_ratio", "number", 0.01,
                        "BIMChecker_OpenablePercent", "Openable Percentage", "Openable Percent", "개폐율(%)", "개폐율 (%)", "개방률(%)", "개방률 (%)");
            }
            // Room facts come from the Revit Room object itself, not from the info subclass, so
            // they run for any Room element that reaches this point.
            if (element is Room realRoom)
            {
                CaptureTrustedNumberFact("corridor.clear_width", "m", 1.0,
                    "BIMChecker_CorridorClearWidth", "복도 유효폭", "복도 유효 너비");
                // Room area and perimeter are recorded even when zero, since only negative or
                // non-finite values are dropped; volume is recorded only when positive.
                ProvideTypedValue("room.area", UnitUtils.ConvertFromInternalUnits(realRoom.Area, UnitTypeId.SquareMeters), "m2",
                    MeasurementSource.BuiltIn, "Room.Area", false);
                ProvideTypedValue("room.perimeter", ToMeters(realRoom.Perimeter), "m", MeasurementSource.BuiltIn, "Room.Perimeter", false);
                // UnboundedHeight is marked estimated because it is a height setting of the room,
                // not a measured clear height.
                ProvideTypedValue("room.height", ToMeters(realRoom.UnboundedHeight), "m", MeasurementSource.BuiltIn, "Room.UnboundedHeight", true);
                if (realRoom.Volume > 0) ProvideTypedValue("room.volume", UnitUtils.ConvertFromInternalUnits(realRoom.Volume, UnitTypeId.CubicMeters), "m3",
                    MeasurementSource.BuiltIn, "Room.Volume", false);
            }
            if (info is DoorInfo realDoor)
            {
                // Nominal width and height fall back to the family width and height parameters
                // inside CaptureBuiltInParameter when the door parameters are empty.
                CaptureBuiltInParameter("door.nominal_width", "m", BuiltInParameter.DOOR_WIDTH, false);
                CaptureBuiltInParameter("door.height", "m", BuiltInParameter.DOOR_HEIGHT, false);
                CaptureTrustedNumberFact("door.clear_width", "m", 1.0,
                    "BIMChecker_DoorClearWidth", "Clear Width", "Clear Opening Width", "유효 통과 폭", "유효통과폭");
                CaptureTrustedNumberFact("door.frame_clear_width", "m", 1.0,
                    "BIMChecker_DoorFrameClearWidth", "Frame Clear Width", "문틀 안쪽 유효폭", "문틀 안목 폭");
                CaptureTrustedNumberFact("door.open_position_total_intrusion", "m", 1.0,
                    "BIMChecker_DoorOpenPositionTotalIntrusion", "Open Position Total Intrusion", "개방상태 총 돌출 폭");
                // The reference calculation runs after the declared clear-width facts, so it sees
                // whatever they added to the door record.
                var clearWidth = BIMChecker.Core.Measures.DoorClearWidthReference.Calculate(realDoor, snapshot);
                if (clearWidth is not null) info.Dimensions.Add(clearWidth);
                CaptureTrustedNumberFact("door.front_clear_depth", "m", 1.0,
                    "BIMChecker_DoorFrontClearDepth", "문 전면 유효거리");
                CaptureTrustedNumberFact("door.side_clear_space", "m", 1.0,
                    "BIMChecker_DoorSideClearSpace", "문 측면 유효거리");
                CaptureTrustedNumberFact("door.handle_height", "m", 1.0,
                    "BIMChecker_DoorHandleHeight", "문 손잡이 높이");
                // If neither a declared fact nor the reference calculation gave door.clear_width,
                // a Missing placeholder with reason ClearWidthNotDeclared keeps the measure
                // visible.
                if (!info.Dimensions.Any(x => x.MeasureId == "door.clear_width"))
                    info.Dimensions.Add(new Measurement { MeasureId = "door.clear_width", SubjectKey = info.Key.ToString(),
                        Unit = "m", Quality = MeasurementQuality.Missing, Reasons = { "ClearWidthNotDeclared" } });
                CaptureTrustedNumberFact("door.daylight_area", "m2", 1.0,
                    "BIMChecker_LegalDaylightArea", "유효채광면적", "유효 채광 면적");
                CaptureTrustedNumberFact("door.openable_area", "m2", 1.0,
                    "BIMChecker_OpenableArea", "Openable Area", "OpenableArea", "Net Openable Area",
                    "유효개방면적", "유효 개방 면적", "개방가능면적", "개방 가능 면적");
            }
            // Parking flags are read for doors, rooms and parking elements alike; parking.parallel
            // is added here only for non-parking info, since the parking block reads it itself.
            if (info is DoorInfo || info is RoomInfo || info is ParkingInfo)
            {
                foreach (var flag in AdditionalMeasureInputs.ParkingFlags) CaptureTrustedYesNoFact(flag.Item1, flag.Item2);
                if (!(info is ParkingInfo)) CaptureTrustedYesNoFact("parking.parallel", "BIMChecker_IsParallelParking");
            }
            if (info is DoorInfo)
            {
                CaptureTrustedYesNoFact("door.accessible_main_entrance", "BIMChecker_IsAccessibleMainEntrance");
                CaptureTrustedYesNoFact("door.automatic", "BIMChecker_IsAutomaticDoor");
            }
            // Rooms end here, so they get no geometry envelope and none of the element blocks
            // below.
            if (info is RoomInfo)
            {
                CaptureTrustedYesNoFact("corridor.habitable_both_sides", "BIMChecker_CorridorHabitableBothSides");
                CaptureTrustedYesNoFact("corridor.alternative_width_approved", "BIMChecker_CorridorAlternativeWidthApproved");
                return;
            }
            if (info is StairInfo realStair)
            {
                CaptureTrustedYesNoFact("stair.special_purpose", "BIMChecker_IsSpecialPurposeStair");
                CaptureTrustedYesNoFact("stair.indoor", "BIMChecker_IsIndoorStair");
                // StairInfo heights and widths are recorded as metres without any conversion here,
                // and only when positive.
                if (realStair.Height > 0) ProvideTypedValue("stair.total_height", realStair.Height, "m",
                    MeasurementSource.BuiltIn, "Stairs.DesiredStairHeight", true);
                CaptureTrustedNumberFact("stair.clear_width", "m", 1.0,
                    "BIMChecker_StairClearWidth", "계단 유효폭", "계단 유효 너비");
                // A declared stair.clear_width, even a Conflicting one, blocks the run-width
                // fallback; the fallback is estimated because obstructions are not deducted.
                if (!info.Dimensions.Any(x => x.MeasureId == "stair.clear_width") && realStair.RunWidth > 0)
                    ProvideTypedValue("stair.clear_width", realStair.RunWidth, "m",
                        MeasurementSource.BuiltIn, "StairsRun.ActualRunWidth; obstruction deduction unconfirmed", true);
                if (realStair.RiserHeight > 0) ProvideTypedValue("stair.riser_height", realStair.RiserHeight, "m",
                    MeasurementSource.BuiltIn, "Stairs.ActualRiserHeight", true);
                if (realStair.TreadDepth > 0) ProvideTypedValue("stair.tread_depth", realStair.TreadDepth, "m",
                    MeasurementSource.BuiltIn, "Stairs.ActualTreadDepth", true);
                CaptureTrustedNumberFact("stair.headroom", "m", 1.0,
                    "BIMChecker_StairHeadroom", "계단 유효높이");
                CaptureTrustedNumberFact("stair.landing_width", "m", 1.0,
                    "BIMChecker_StairLandingWidth", "계단참 유효폭");
            }
            if (info is RailingInfo realRailing)
            {
                // The default note is kept when the railing has no host or the host cannot be
                // found.
                string location = "난간 호스트 연결 없음: 옥상광장·2층 이상 노대등 여부 확인 필요";
                // When the host is found, the note names the host's category and name but still
                // does not confirm which railing rule applies.
                if (element is Railing railing && railing.HasHost && element.Document.GetElement(railing.HostId) is { } host)
                    location = $"모델 연결: {host.Category?.Name} / {host.Name}. 호스트 연결만으로 옥상광장·노대등 적용 여부를 확정하지 않음";
                // The note is also stored in the info's parameter map, so it travels with the
                // railing even when no height record exists.
                info.Params ["BIMChecker.LocationEvidence"] = location;
                CaptureTrustedYesNoFact("railing.roof_plaza", "BIMChecker_IsRoofPlazaRailing");
                CaptureTrustedYesNoFact("railing.balcony_floor2_plus", "BIMChecker_IsBalconyFloor2PlusRailing");
                CaptureTrustedYesNoFact("railing.inaccessible", "BIMChecker_IsInaccessibleBalcony");
                CaptureTrustedNumberFact("railing.height", "m", 1.0,
                    "BIMChecker_RailingHeight", "마감면 기준 난간 높이");
                // The railing type height is used only when no declared height record exists and
                // the height is positive, and is marked estimated because the floor datum is
                // unknown.
                if (!info.Dimensions.Any(x => x.MeasureId == "railing.height") && realRailing.Height > 0)
                    ProvideTypedValue("railing.height", realRailing.Height, "m",
                        MeasurementSource.BuiltIn, "Railing type height; finished floor datum unconfirmed", true);
                // Attaches the location note to every railing.height record, declared or derived,
                // including Conflicting ones that may have no Evidence yet.
                foreach (var measurement in info.Dimensions.Where(x => x.MeasureId == "railing.height"))
                {
                    // Records built by ProvideTypedValue already have Evidence, while Conflicting
                    // records from CaptureTrustedNumberFact do too; the null-coalescing assignment
                    // covers any other record.
                    measurement.Evidence ??= new Newtonsoft.Json.Linq.JObject();
                    measurement.Evidence["location_note"] = location;
                }
            }
            if (info is ParkingInfo realParking)
            {
                CaptureTrustedYesNoFact("parking.parallel", "BIMChecker_IsParallelParking");
                CaptureTrustedYesNoFact("parking.accessible", "BIMChecker_IsAccessibleParking");
                CaptureTrustedYesNoFact("parking.expanded", "BIMChecker_IsExpandedParking");
                CaptureTrustedYesNoFact("parking.general_nonparallel", "BIMChecker_IsGeneralNonparallelParking");
                CaptureTrustedNumberFact("parking.stall_width", "m", 1.0,
                    "BIMChecker_ParkingStallWidth", "주차구획 유효폭");
                CaptureTrustedNumberFact("parking.stall_length", "m", 1.0,
                    "BIMChecker_ParkingStallLength", "주차구획 유효길이");
                // Declared stall width and length take precedence; ParkingInfo dimensions are used
                // unconverted, only when positive and only when no record, even a Conflicting one,
                // exists.
                if (!info.Dimensions.Any(x => x.MeasureId == "parking.stall_width") && realParking.Width > 0)
                    ProvideTypedValue("parking.stall_width", realParking.Width, "m",
                        MeasurementSource.BuiltIn, "Parking type width", true);
                if (!info.Dimensions.Any(x => x.MeasureId == "parking.stall_length") && realParking.Length > 0)
                    ProvideTypedValue("parking.stall_length", realParking.Length, "m",
                        MeasurementSource.BuiltIn, "Parking type length", true);
                CaptureTrustedNumberFact("parking.clear_height", "m", 1.0,
                    "BIMChecker_ParkingClearHeight", "주차장 유효높이");
            }
            if (info is WindowInfo)
            {
                // These run after the window opening facts; width and height fall back to the
                // family width and height parameters when empty.
                CaptureBuiltInParameter("window.width", "m", BuiltInParameter.WINDOW_WIDTH, false);
                CaptureBuiltInParameter("window.height", "m", BuiltInParameter.WINDOW_HEIGHT, false);
                CaptureBuiltInParameter("window.sill_height", "m", BuiltInParameter.WINDOW_SILL_HEIGHT, false);
            }
            // Only family instances reach the glazing extractor, which gets the facing orientation
            // and the daylight id matching the category.
            if (element is FamilyInstance glazingInstance && (info is DoorInfo || info is WindowInfo))
                GlazingGeometryExtractor.Capture(element, info, snapshot, glazingInstance.FacingOrientation,
                    info is DoorInfo ? "door.daylight_area" : "window.daylight_area");
            if (element is Wall wall)
            {
                // The length parameter is tried first, then the location curve length is used when
                // no wall.length record with a value exists.
                CaptureBuiltInParameter("wall.length", "m", BuiltInParameter.CURVE_ELEM_LENGTH, false);
                if (!info.Dimensions.Any(x => x.MeasureId == "wall.length" && x.Value.HasValue)
                    && wall.Location is LocationCurve wc)
                    ProvideTypedValue("wall.length", ToMeters(wc.Curve.Length), "m", MeasurementSource.BuiltIn, "LocationCurve.Length", false);
                // Wall.Width is the wall type thickness in internal feet, converted to metres.
                ProvideTypedValue("wall.thickness", ToMeters(wall.Width), "m", MeasurementSource.BuiltIn, "Wall.Width", false);
                CaptureBuiltInParameter("wall.area", "m2", BuiltInParameter.HOST_AREA_COMPUTED, false);
                CaptureBuiltInParameter("wall.volume", "m3", BuiltInParameter.HOST_VOLUME_COMPUTED, false);
            }
            if (element is Floor || element is Ceiling)
            {
                // Floors and ceilings share the host area and volume parameters under their own
                // prefixes.
                string prefix = element is Floor ? "floor" : "ceiling";
                CaptureBuiltInParameter($"{prefix}.area", "m2", BuiltInParameter.HOST_AREA_COMPUTED, false);
                CaptureBuiltInParameter($"{prefix}.volume", "m3", BuiltInParameter.HOST_VOLUME_COMPUTED, false);
            }
            // 형상 폴백: nested instance 형상까지 수집하고 FamilyInstance는 자체 좌표계로 변환한다.
            var points = new System.Collections.Generic.List<XYZ>(); double area = 0, volume = 0;
            // Walks the geometry recursively, taking nested instances in their instance
            // coordinates. It keeps only solids with faces and a volume that is positive, which
            // also excludes NaN. It sums their volumes and face areas and collects every
            // triangulated vertex into the shared points list.
            void Walk(GeometryElement geometry)
            {
                foreach (var obj in geometry)
                    switch (obj)
                    {
                        case GeometryInstance inst: Walk(inst.GetInstanceGeometry()); break;
                        case Solid solid when solid.Faces.Size != 0 && !(solid.Volume <= 0):
                            volume += solid.Volume;
                            foreach (Face face in solid.Faces)
                            { area += face.Area; var mesh = face.Triangulate(); points.AddRange(mesh.Vertices); }
                            break;
                    }
            }
            // Fine detail gives the fullest solids, and hidden geometry is excluded so the
            // envelope matches what is drawn.
            var options = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
            using (options) { var geometry = element.get_Geometry(options); if (geometry != null) Walk(geometry); }
            // Without any mesh vertices, no geometry records are added, including surface area and
            // volume.
            if (points.Count == 0) return;
            if (element is FamilyInstance fi)
            {
                // Moving the points into the instance's own frame makes width, depth and height
                // follow the family's axes instead of the model axes, so a rotated instance keeps
                // its own dimensions.
                var inverse = fi.GetTransform().Inverse;
                points = points.Select(inverse.OfPoint).ToList();
            }
            // Each extent is a max minus min along one axis; for example, X values from 0 to
            // 3.28084 ft give an envelope width of 1 m.
            ProvideTypedValue("geometry.envelope_width",
                ToMeters(points.Max(p => p.X) - points.Min(p => p.X)), "m", MeasurementSource.BuiltIn, "SolidMeshEnvelope.LocalX", true);
            ProvideTypedValue("geometry.envelope_depth",
                ToMeters(points.Max(p => p.Y) - points.Min(p => p.Y)), "m", MeasurementSource.BuiltIn, "SolidMeshEnvelope.LocalY", true);
            ProvideTypedValue("geometry.envelope_height",
                ToMeters(points.Max(p => p.Z) - points.Min(p => p.Z)), "m", MeasurementSource.BuiltIn, "SolidMeshEnvelope.LocalZ", true);
            // Surface area and volume sum every kept solid, so overlapping solids are counted more
            // than once; both are marked estimated.
            ProvideTypedValue("geometry.surface_area", UnitUtils.ConvertFromInternalUnits(area, UnitTypeId.SquareMeters), "m2",
                MeasurementSource.BuiltIn, "SolidFaces.SumArea", true);
            ProvideTypedValue("geometry.volume", UnitUtils.ConvertFromInternalUnits(volume, UnitTypeId.CubicMeters), "m3",
                MeasurementSource.BuiltIn, "Solids.SumVolume", true);
        }

        /// <summary>
        /// Revit stores lengths in feet internally, so for example 10 ft converts to 3.048 m.
        /// </summary>
        internal static double ToMeters(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);
    }
}
