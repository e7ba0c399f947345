using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BIMChecker.Core.Rules;
using System.Text.RegularExpressions;

namespace BIMChecker.Revit.Extractor;

/// <summary>
/// 모델 정보에서 점검에 필요한 값을 보수적으로 산출한다.
/// 최대 높이, 세대수, 용도처럼 모델에서 확정할 수 없는 값은 추측하지 않는다.
/// </summary>
static class ProjectEstimator
{
    static readonly (string Prefix, string Code)[] Sido = {
        ("서울","SEOUL"), ("부산","BUSAN"), ("대구","DAEGU"), ("인천","INCHEON"),
        ("광주","GWANGJU"), ("대전","DAEJEON"), ("울산","ULSAN"), ("세종","SEJONG"),
        ("경기","GYEONGGI"), ("강원","GANGWON"), ("충청북도","CHUNGBUK"), ("충북","CHUNGBUK"),
        ("충청남도","CHUNGNAM"), ("충남","CHUNGNAM"), ("전북","JEONBUK"), ("전라북도","JEONBUK"),
        ("전남","JEONNAM"), ("전라남도","JEONNAM"), ("경북","GYEONGBUK"), ("경상북도","GYEONGBUK"),
        ("경남","GYEONGNAM"), ("경상남도","GYEONGNAM"), ("제주","JEJU"),
    };

    /// <summary>
    /// Picks one phase and then fills each field of the estimate from the first source that gives a
    /// single unambiguous value. A matching project-information parameter comes first, then host or
    /// link geometry, then a fallback source text that records why the value stays null. Every
    /// model count goes through InScope with that phase, so the phase choice affects floors, rooms,
    /// areas, sprinklers and extents.
    /// </summary>
    public static ProjectEstimate Estimate(Document doc, string? phaseName = null)
    {
        RevitThreadGuard.AssertAccess();
        var e = new ProjectEstimate();
        var phases = doc.Phases.Cast<Phase>().ToList();
        // A null or unmatched phaseName leaves phase null here, so the active view's phase is
        // tried next.
        Phase? phase = phases.FirstOrDefault(p => p.Name == phaseName);
        if (phase is null)
        {
            // With no active view, no phase parameter, or an id that is not a Phase, this falls
            // back to the last entry of doc.Phases. If the document has no phases, phase stays
            // null and InScope rejects every element.
            var phaseId = doc.ActiveView?.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId();
            phase = phaseId is not null ? doc.GetElement(phaseId) as Phase : null;
            phase ??= phases.LastOrDefault();
        }
        e.Phases = phases.Select(p => p.Name).ToList();
        e.ActivePhase = phase?.Name;

        // 층수: 현재 모델의 배치층 > 명시 파라미터 > 해석 불가.
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
        // 실제 공간/형상이 있는 레벨만 층으로 산출한다.
        var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType().Cast<Room>()
            .Where(r => r.Area > 0 && InScope(r, phase)).ToList();
        // Unplaced or unenclosed rooms report an Area of 0, so they are left out of every
        // room-based count and sum.
        e.RoomCount = rooms.Count;
        // Level ids that carry at least one in-scope room or wall. Levels with no such element are
        // still listed but flagged as empty.
        var occupied = rooms.Select(r => r.LevelId).ToHashSet();
        foreach (Wall w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            if (InScope(w, phase)) occupied.Add(w.LevelId);
        var stories = levels.Select(l => new ProjectEstimatePolicy.Story {
            Name = l.Name, ElevationMeters = ToM(l.ProjectElevation),
            HasModelElements = occupied.Contains(l.Id) }).ToList();
        // Room은 레벨이 아니라 Level + BaseOffset 평면에 배치된다.
        foreach (var room in rooms)
        {
            // If Level is null, the nullable sum is null and the room's location point Z is used
            // instead. For example, a level at 10 ft with a base offset of 1 ft gives 11 ft, which
            // is about 3.35 m. Each room adds its own story entry next to the level entries.
            var elevation = (room.Level?.ProjectElevation + room.BaseOffset)
                ?? (room.Location as LocationPoint)?.Point.Z;
            if (elevation is not null)
                stories.Add(new() { Name = room.Level?.Name ?? "Room 위치 기반", ElevationMeters = ToM(elevation.Value), HasModelElements = true, HasRooms = true });
        }
        // The policy receives both the level entries and the room entries and writes its floor
        // values into e before the parameters below are read.
        ProjectEstimatePolicy.EstimateFloors(stories, e);

        Element info = doc.ProjectInformation;
        var floorsAboveValue = ReadNumber(info, false, "층", out var floorsAboveSource, "지상층수", "지상층", "FloorsAbove");
        var floorsBelowValue = ReadNumber(info, false, "층", out var floorsBelowSource, "지하층수", "지하층", "FloorsBelow");
        // ??= keeps any count that EstimateFloors already derived from the model. A parameter only
        // fills the gap, and a non-integer value becomes null and is shown as pending.
        if (floorsAboveSource != "") { e.FloorsAbove ??= AsCount(floorsAboveValue); e.FloorsSource += $" / {floorsAboveSource}: {(floorsAboveValue?.ToString() ?? "보류")} (배치층 산출 시 현재 모델 우선)"; }
        if (floorsBelowSource != "") { e.FloorsBelow ??= AsCount(floorsBelowValue); e.FloorsSource += $" / {floorsBelowSource}: {(floorsBelowValue?.ToString() ?? "보류")} (배치층 산출 시 현재 모델 우선)"; }

        // 연면적: 프로젝트 정보 > 총면적 영역(호스트 area scheme별 합계) > 판단 불가.
        e.GrossArea = ReadNumber(info, true, "", out var grossAreaSource, "연면적", "GrossArea", "GrossFloorArea");
        // The source is empty only when no matching parameter exists. A parameter that exists but
        // is blank or conflicting leaves GrossArea null with no geometric fallback.
        e.GrossAreaSource = grossAreaSource;
        bool noNetRoomArea = false;
        if (grossAreaSource == "")
        {
            // 법정 연면적과 실별 순면적 합계는 다르므로 숫자만 채우지 않고 근거와 한계를 명시한다.
            // 총면적 계획(area scheme)이 여럿이면 기준과 법정 산입·제외 여부를 단정할 수 없다.
            var areas = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Areas)
                .WhereElementIsNotElementType().Cast<Area>()
                .Where(a => a.Area > 0 && InScope(a, phase) && a.AreaScheme.IsGrossBuildingArea).ToList();
            // Areas are summed only when every one belongs to the same gross-building scheme. For
            // example, 1000 ft² plus 500 ft² gives 1500 ft², which is 139.35 m².
            if (areas.Count > 0 && areas.Select(a => a.AreaScheme.Id).Distinct().Count() == 1)
            {
                e.GrossArea = ToM2(areas.Sum(a => a.Area));
                e.GrossAreaSource = $"호스트 총면적 계획 '{areas[0].AreaScheme.Name}' {areas.Count}개 (법정 산입·제외 확인 필요)";
            }
            else
            {
                // Set only when no gross areas exist at all. When several schemes exist, this
                // stays false and ApplyRoomFallbacks receives that.
                noNetRoomArea = areas.Count == 0;
                e.GrossAreaSource = areas.Count > 0 ? "총면적 계획이 여러 개여서 선택 필요"
                    : $"연면적 파라미터·총면적 계획 없음. Room 순면적 {ToM2(rooms.Sum(r => r.Area)):N2}㎡";
            }
        }

        // 대지면적: 파라미터 > 호스트 Property Line 경계 > 판단 불가. 여러 필지는 사용자가 대상을 확인한다.
        e.SiteArea = ReadNumber(info, true, "", out var siteAreaSource, "대지면적", "SiteArea", "LotArea");
        e.SiteAreaSource = siteAreaSource;
        if (siteAreaSource == "")
        {
            // Uses the property-line area only when exactly one line exists. With zero or several
            // lines, SiteArea stays null.
            var siteLines = new FilteredElementCollector(doc).OfClass(typeof(PropertyLine)).Cast<PropertyLine>().ToList();
            if (siteLines.Count == 1)
            {
                e.SiteArea = AreaValue(siteLines[0].get_Parameter(BuiltInParameter.PROPERTY_AREA));
                e.SiteAreaSource = e.SiteArea is null ? "대지 경계의 면적을 읽을 수 없음" : "호스트 대지 경계(PropertyLine) 1개";
            }
            else e.SiteAreaSource = siteLines.Count == 0 ? "대지면적 파라미터·대지 경계 없음" : "대지 경계가 여러 개여서 대상 필지 확인 필요";
        }

        // 세대수: 명시 parameter 또는 주거 Room별 고유 세대 ID. 링크·거실 수를 세대수로 쓰지 않는다.
        bool ambiguousIds = false;
        // A parameter value that is not a whole non-negative number becomes null through AsCount.
        e.HouseholdCount = AsCount(ReadNumber(info, false, "세대", out var householdSource, "세대수", "총세대수", "HouseholdCount"));
        e.HouseholdSource = householdSource;
        if (householdSource == "")
        {
            var ids = rooms.Select(r => ReadText(r, out _, "세대ID", "세대번호", "UnitId", "DwellingId")).ToList();
            // Blank ids are dropped and duplicates are merged ignoring case, so 'A101' and 'a101'
            // count as one household.
            var householdIds = ids.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Only set inside this block, so it stays false whenever a household parameter was
            // found.
            ambiguousIds = householdIds.Count == 0;
            // A single residential-named room without an id blocks the whole count, even if other
            // rooms carry ids.
            bool missing = rooms.Where((r, i) => IsResidential(r.Name) && string.IsNullOrWhiteSpace(ids[i])).Any();
            if (householdIds.Count > 0 && !missing)
            {
                e.HouseholdCount = householdIds.Count;
                e.HouseholdSource = "호스트 Room의 명시된 세대 ID 중복 제거 (현재 모델 범위)";
            }
            else e.HouseholdSource = "세대수 파라미터 또는 주거 Room별 세대 ID 필요. 링크·거실 개수는 세대수로 사용하지 않음";
        }

        // 건축물 용도: 입력값만 정규화. 주거실명만으로 단일 건물/공동주택 같은 상태나 법규 용도를 단정하지 않는다.
        var rawUse = ReadText(info, out var buildingUseSource, "건축물용도", "주용도", "건물용도", "BuildingUse", "용도");
        // If normalization returns null, the raw value is kept in the source text so the user can
        // choose the use.
        e.BuildingUse = rawUse is null ? null : ProjectEstimatePolicy.NormalizeBuildingUse(rawUse);
        e.BuildingUseSource = e.BuildingUse is not null ? buildingUseSource
            : rawUse is not null ? $"{buildingUseSource}: '{rawUse}'의 세부 용도를 직접 선택"
            : rooms.Any(r => IsResidential(r.Name)) ? "주거 공간 검출. 현재 모델을 건물로 검토하되 법규 용도는 직접 선택"
            : "프로젝트 정보에 건축물 용도 없음: 직접 선택";
        // Passing buildingUseSource is "" tells the fallback that no use parameter exists at all,
        // which is different from one that exists but is blank or conflicting.
        ProjectEstimatePolicy.ApplyRoomFallbacks(rooms.Select(r => r.Name), ToM2(rooms.Sum(r => r.Area)), e, noNetRoomArea, ambiguousIds, buildingUseSource is "");

        // 내화구조는 벽/슬래브 이름이나 재료명으로 추측하지 않는다. 설계자가 기록한 프로젝트 정보만 사용한다.
        var fireproofText = ReadText(info, out var fireproofSource, "주요구조부내화", "내화구조", "Fireproof");
        // Text that ParseBool does not recognise gives null. This is not false.
        e.Fireproof = ParseBool(fireproofText); e.FireproofSource = fireproofSource != "" ? fireproofSource : "프로젝트 내화구조 정보 없음 (벽 이름·콘크리트만으로 판단하지 않음)";
        // 스프링클러 헤드는 카테고리별 인스턴스 개수로 센다.
        // 링크 모델이 있으면 현재 공정에서 보이는 설비만 개수에 포함한다.
        e.SprinklerCount = CountSprinklers(doc, phase);
        // Counts links whose sprinklers could not be included. These are unloaded links and links
        // whose phase map has no entry for the host phase.
        int uncheckedLinks = 0;
        foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
        {
            if (!InScope(link, phase)) continue;
            var linked = link.GetLinkDocument();
            if (linked is null) { uncheckedLinks++; continue; }
            var map = doc.GetElement(link.GetTypeId()) is RevitLinkType lt ? lt.GetPhaseMap() : null;
            // The host phase is translated into the link's own phase through the link type's phase
            // map. There is no mapping when the host phase is null.
            var linkedPhase = phase is null || map is null || !map.TryGetValue(phase.Id, out var lpid) ? null : linked.GetElement(lpid) as Phase;
            if (linkedPhase is null) { uncheckedLinks++; continue; }
            e.SprinklerCount += CountSprinklers(linked, linkedPhase);
        }
        e.Sprinkler = ParseBool(ReadText(info, out var sprinklerSource, "스프링클러설치", "스프링클러", "SprinklerInstalled"));
        // An explicit parameter becomes the source. Otherwise the source records the detected head
        // count and how many links were skipped.
        e.SprinklerSource = sprinklerSource != "" ? sprinklerSource : $"현재 공정에서 헤드 {e.SprinklerCount}개 검출; 건물 설치 범위 직접 확인 (미확인 링크 {uncheckedLinks}개)";
        try
        {
            var addr = (doc.ProjectInformation.Address ?? "").Trim();
            // Template placeholder text is treated as no address, so no prefix match is attempted
            // on it.
            if (addr == "주소를 여기에 입력" || addr.StartsWith("Enter address", StringComparison.OrdinalIgnoreCase)) addr = ""; // Revit 템플릿의 placeholder.
            e.Address = addr;
            foreach (var (prefix, code) in Sido) if (addr.StartsWith(prefix, StringComparison.Ordinal)) { e.JurisdictionCode = code; break; }
        }
        catch { /* 프로젝트 정보를 읽을 수 없는 상태면 주소만 비워 두고 계속한다. */ }
        try
        {
            // Highest level first, tab-separated, with elevations in metres to two decimals.
            foreach (var lv in levels.OrderByDescending(l => l.ProjectElevation))
                e.LevelLines.Add($"{lv.Name}\t{ToM(lv.ProjectElevation):0.00} m");

            // 건물 크기는 레벨 표고만으로 알 수 없다. 공용 형상 범주의 raw BoundingBox만 사용한다.
            // 이 값은 high-rise/초고층 여부가 아니라 현재 모델의 형상 크기이므로 서로 다른 이름으로 표시한다.
            // 벽/바닥/지붕/기둥/구조기둥/구조프레임/커튼월 패널/계단만 사용한다.
            var cats = new ElementMulticategoryFilter(new List<BuiltInCategory> {
                BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs,
                BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_CurtainWallPanels,
                BuiltInCategory.OST_Stairs });
            // The limits start at opposite extremes so the first corner sets all six. n counts
            // elements that contributed a box.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            int n = 0;
            // A local function that widens the shared min/max and n. The tf argument maps a linked
            // document's coordinates into host coordinates.
            void Accumulate(Document d, Transform tf, Phase? selectedPhase)
            {
                foreach (Element el in new FilteredElementCollector(d)
                    .WherePasses(cats)
                    .WhereElementIsNotElementType())
                {
                    if (!InScope(el, selectedPhase)) continue;
                    // Elements without a model bounding box are skipped and are not counted in n.
                    BoundingBoxXYZ? bb = el.get_BoundingBox(null);
                    if (bb is null) continue;
                    // The three low bits of i choose Min or Max for X, Y and Z. For example, i = 5
                    // (binary 101) gives Max.X, Min.Y, Max.Z. All eight corners are transformed
                    // because a rotated box's Min and Max alone do not bound it in world axes.
                    for (int i = 0; i < 8; i++)
                    {
                        XYZ wp = tf.OfPoint(bb.Transform.OfPoint(new XYZ((i & 1) == 0 ? bb.Min.X : bb.Max.X,
                                                                  (i & 2) == 0 ? bb.Min.Y : bb.Max.Y,
                                                                  (i & 4) == 0 ? bb.Min.Z : bb.Max.Z)));
                        if (wp.X < minX) minX = wp.X; if (wp.X > maxX) maxX = wp.X;
                        if (wp.Y < minY) minY = wp.Y; if (wp.Y > maxY) maxY = wp.Y;
                        if (wp.Z < minZ) minZ = wp.Z; if (wp.Z > maxZ) maxZ = wp.Z;
                    }
                    n++;
                }
            }
            Accumulate(doc, Transform.Identity, phase);
            // 링크 모델의 치수(폭×길이×높이)도 모델 형상치에 포함해 과소평가를 줄인다(호스트 기준 좌표).
            foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
            {
                var linkedDoc = link.GetLinkDocument();
                if (linkedDoc is null || !InScope(link, phase)) continue;
                var map = doc.GetElement(link.GetTypeId()) is RevitLinkType lt ? lt.GetPhaseMap() : null;
                // Unlike the sprinkler loop, a link with no phase mapping is skipped here without
                // being reported.
                if (phase is not null && map is not null && map.TryGetValue(phase.Id, out var lpid))
                    Accumulate(linkedDoc, link.GetTotalTransform(), linkedDoc.GetElement(lpid) as Phase);
            }

            // An exception anywhere above this line leaves every extent field unset, while
            // LevelLines keeps what was added.
            e.ExtentElementCount = n;
            if (n > 0)
            {
                // Example: minZ of -10 ft and maxZ of 90 ft give a TopElevation of 27.43, a
                // BottomElevation of -3.05 and a BuildingHeight of 30.48 metres.
                e.ExtentX = Math.Round(ToM(maxX - minX), 2);
                e.ExtentY = Math.Round(ToM(maxY - minY), 2);
                e.TopElevation = Math.Round(ToM(maxZ), 2);
                e.BottomElevation = Math.Round(ToM(minZ), 2);
                e.BuildingHeight = Math.Round(ToM(maxZ - minZ), 2);
                e.BuildingHeightSource = "현재 모델 형상 최고점 - 최저점 (법정 건축물 높이 아님)";
            }
        }
        catch { /* 형상 추출 실패해도 레벨 정보는 유지한다. */ }

        Log.Info($"ProjectEstimate: {doc.Title}, phase={e.ActivePhase}, floors={e.FloorsAbove}/{e.FloorsBelow}, gross={e.GrossArea}, site={e.SiteArea}, households={e.HouseholdCount}, use={e.BuildingUse}");
        Log.Info("ProjectEstimate rooms: " + string.Join("; ", rooms.Select(r =>
            $"{r.Name}: level={r.Level?.Name ?? "없음"}, levelId={r.LevelId}, area={ToM2(r.Area)}")));
        Log.Info($"ProjectEstimate sources: {e.FloorsSource}; {e.GrossAreaSource}; {e.SiteAreaSource}; {e.HouseholdSource}; {e.BuildingUseSource}");
        return e;
    }

    /// <summary>실제 모델 설비와 공간. 링크/설계안/공정 기준으로 배치되지 않았으면 의사결정에 사용하지 않는다.</summary>
    static bool InScope(Element element, Phase? phase)
    {
        // Elements in a secondary design option never count.
        if (element.DesignOption is not null && !element.DesignOption.IsPrimary) return false;
        // With no phase nothing is in scope, including elements that have no phases.
        if (phase is null) return false;
        // A room counts only in the exact phase it was created in, not in any later phase.
        if (element is Room) return element.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() == phase.Id;
        if (!element.HasPhases()) return true;
        var status = element.GetPhaseStatus(phase.Id);
        // Elements with any other status, such as demolished, temporary or future, are excluded.
        return status is ElementOnPhaseStatus.New or ElementOnPhaseStatus.Existing;
    }

    static int CountSprinklers(Document doc, Phase? phase) =>
        new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Sprinklers).WhereElementIsNotElementType()
            .Count(el => InScope(el, phase));
    /// <summary>
    /// Ordinal, case-sensitive substring match, so a name like "작은침실" also counts as residential.
    /// </summary>
    static bool IsResidential(string name) => new[] { "거실", "침실", "주방", "현관", "욕실" }.Any(name.Contains);

    // 공백·구분자·대소문자 차이와 'lh' 접두어를 무시하고 매칭한다.
    static string NormalizeName(string name)
    {
        // For example, "LH_지상 층수" becomes "지상층수" and then matches the name "지상층수".
        var normalized = Regex.Replace(name, @"[\s_\-]", "").ToLowerInvariant();
        return normalized.StartsWith("lh") ? normalized.Substring(2) : normalized;
    }

    /// <summary>
    /// Several parameters can match, for example both "지상층수" and "FloorsAbove". ReadNumber and
    /// ReadText then require them to agree.
    /// </summary>
    static List<Parameter> Named(Element element, string[] names) => element.Parameters.Cast<Parameter>()
        .Where(p => names.Any(n => NormalizeName(p.Definition.Name) == NormalizeName(n))).ToList();

    /// <summary>
    /// Only Area-typed doubles and strings are accepted. Zero, negative, NaN and infinite results
    /// become null, and so does any other storage type.
    /// </summary>
    static double? AreaValue(Parameter? p)
    {
        if (p is null || !p.HasValue) return null;
        if (p.StorageType == StorageType.Double && p.Definition.GetDataType() == SpecTypeId.Area)
        {
            var m2 = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.SquareMeters);
            return double.IsNaN(m2) || double.IsInfinity(m2) || m2 <= 0 ? null : m2;
        }
        return p.StorageType == StorageType.String ? ProjectEstimatePolicy.ParseArea(p.AsString() ?? "") : null;
    }
    /// <summary>
    /// Accepts only whole values from 0 to int.MaxValue. For example, 12.0 gives 12, while 12.5 or
    /// -1 gives null.
    /// </summary>
    static int? AsCount(double? value)
    {
        if (value is null || double.IsNaN(value.Value) || double.IsInfinity(value.Value) ||
            value < 0 || value > int.MaxValue || value != Math.Truncate(value.Value))
            return null;
        return (int)value.Value;
    }

    /// <summary>명시 수치는 하나로 수렴해야 한다. 서로 다른 값이 겹치면 어느 쪽도 임의로 고르지 않는다.</summary>
    static double? ReadNumber(Element element, bool area, string suffix, out string source, params string[] names)
    {
        // An empty source means no parameter matched. The callers use that to decide whether to
        // try model fallbacks.
        var ps = Named(element, names);
        source = ps.Count == 0 ? "" : "프로젝트 정보: " + string.Join(", ", ps.Select(p => p.Definition.Name));
        if (ps.Count == 0) return null;
        var values = ps.Select(p =>
        {
            if (!p.HasValue) return (double?)null;
            if (area) return AreaValue(p);
            return p.StorageType switch
            {
                StorageType.Integer when p.Definition.GetDataType() != SpecTypeId.Boolean.YesNo => AsCount(p.AsInteger()) is { } c ? c : null,
                StorageType.Double when p.Definition.GetDataType() == SpecTypeId.Number => AsCount(p.AsDouble()) is { } c ? c : null,
                StorageType.String => ProjectEstimatePolicy.ParseCount(p.AsString() ?? "", suffix) is { } c ? c : null,
                _ => (double?)null
            };
        }).ToList();
        if (values.Any(v => v is null)) { source += " (빈 값·단위/형식 확인 필요)"; return null; }
        // 면적은 0.01㎡ 넘게, 개수는 조금이라도 다르면 충돌이다.
        var max = values.Max();
        var min = values.Min();
        var tolerance = area ? 0.01 : 0.0;
        // Example: area values of 1200.004 and 1200.012 differ by 0.008, which is within
        // tolerance, so 1200.00 is returned. Counts of 5 and 6 conflict and give null.
        if (max - min > tolerance) { source += " (값 충돌)"; return null; }
        return area ? Math.Round(values[0]!.Value, 2) : values[0];
    }

    static string? ReadText(Element element, out string source, params string[] names)
    {
        // With no matches, values is empty, so the distinct count of 0 fails the check below and
        // null is returned with an empty source.
        var ps = Named(element, names);
        source = ps.Count == 0 ? "" : "모델 정보: " + string.Join(", ", ps.Select(p => p.Definition.Name));
        // Strings are trimmed, and Yes/No integers become "예" or "아니오" so that ParseBool can read
        // them. Every other storage type becomes null and forces the conflict path.
        var values = ps.Select(p => p.HasValue
            ? p.StorageType == StorageType.String ? p.AsString()?.Trim()
                : p.StorageType == StorageType.Integer && p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo
                    ? p.AsInteger() == 1 ? "예" : "아니오"
                    : null
            : null).ToList();
        // Values that differ only in case count as one, and the first one is returned as written.
        if (values.Any(string.IsNullOrWhiteSpace) || values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
        {
            if (ps.Count > 0) source += " (빈 값·중복/형식 확인 필요)";
            return null;
        }
        return values[0];
    }
    /// <summary>
    /// Matching is done after trimming and lowercasing. Unlisted text and null give null.
    /// </summary>
    static bool? ParseBool(string? text) => text?.Trim().ToLowerInvariant() switch
    { "예" or "true" or "yes" or "설치" or "내화" => true, "아니오" or "미설치" or "비내화" or "no" or "false" => false, _ => null };
    /// <summary>
    /// Revit's internal length unit is feet. ToM does not round, while ToM2 rounds square metres to
    /// two decimals.
    /// </summary>
    static double ToM(double ft) => UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Meters);
    static double ToM2(double ft2) => Math.Round(UnitUtils.ConvertFromInternalUnits(ft2, UnitTypeId.SquareMeters), 2);
}
