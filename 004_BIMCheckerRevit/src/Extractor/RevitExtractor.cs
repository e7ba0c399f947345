/*
 * Builds an ExtractModel snapshot from a Revit document and its loaded links. The snapshot holds
 * levels, rooms, doors, windows, walls, stairs, railings, parking, devices and building parts,
 * with lengths converted from Revit's internal feet to metres. Extract runs with no plan.
 * ExtractForRules builds an ExtractionPlan from a rule package, trims the mapping profile to the
 * plan's measures and caches the result under a JSON key. ExtractInternal resolves the phase and
 * records levels, then walks the host and nested links recursively, calling ExtractDocument once
 * per document with the accumulated transform, link path and mapped phase. Every pass fills the
 * same shared model, and project-wide populators and category counts run after the walk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Mapping;
using Architecture = Autodesk.Revit.DB.Architecture;

namespace BIMChecker.Revit.Extractor;

/// <summary>
/// All members are static, and the only static field is the RoomUseDict table. Extraction state
/// travels in the ExtractModel passed between methods.
/// </summary>
internal static class RevitExtractor
{
    /// <summary>
    /// With no plan, every category and measure is read and no cache is involved. A null or empty
    /// phaseName selects the last phase in the document's phase list.
    /// </summary>
    public static ExtractModel Extract(Document doc, string? phaseName = null, MappingProfile? profile = null)
        => ExtractInternal(doc, phaseName, profile, null);

    /// <summary>
    /// The result may come from RevitSnapshotCache instead of a fresh extraction, so callers must
    /// treat the returned model as possibly shared with earlier calls that had the same key.
    /// </summary>
    public static ExtractModel ExtractForRules(
        Document doc,
        ProjectContext context,
        RulePackage package,
        MappingProfile profile)
    {
        // The guard runs before the plan is built or the document is read.
        RevitThreadGuard.AssertAccess();
        var plan = ExtractionPlan.Build(package, context);
        var extractionProfile = profile;
        // Trimming applies only to a partial plan. A full plan keeps the profile exactly as passed
        // in.
        if (!plan.Full && profile is not null)
        {
            extractionProfile = ProfileEditorService.Copy(profile);
            // Each map's measure is resolved by MeasureId, or by Measure when MeasureId is null.
            // The map is kept only if the resolved id is in the plan's measure set. A map whose
            // measure the package cannot find falls back to an empty id and is dropped with the
            // unneeded ones.
            extractionProfile.Maps.RemoveAll(map =>
                !plan.MeasureIds.Contains(package.FindMeasure(map.MeasureId ?? map.Measure)?.MeasureId ?? ""));
        }
        // The key joins two literal tag strings, the document identity, the phase, the plan's
        // scope and the trimmed profile. A change to any of these, including either tag string,
        // produces a different key and therefore a fresh extraction.
        var key = Newtonsoft.Json.JsonConvert.SerializeObject(new object?[]
        {
            "extract-plan-2", DocumentIdentity.For(doc), context.PhaseName,
            "quantities-v3", plan.Full, plan.Categories, plan.MeasureIds, plan.RoomBoundaries, extractionProfile
        });
        // The factory runs only when the key has no stored model. reused reports whether an
        // existing entry was returned.
        var model = RevitSnapshotCache.Store.GetOrCreate(
            key, () => ExtractInternal(doc, context.PhaseName, extractionProfile, plan), out var reused);
        RevitSnapshotCache.LastReused = reused;
        // The reuse flag is written onto the model itself, so reports built from it can show
        // whether the snapshot was cached.
        model.Project.SnapshotReused = reused;
        return model;
    }

    /// <summary>
    /// A null plan means full extraction. A plan with Full set behaves the same for element reads
    /// but still fills the plan metadata below.
    /// </summary>
    private static ExtractModel ExtractInternal(
        Document doc, string? phaseName, MappingProfile? profile, ExtractionPlan? plan)
    {
        RevitThreadGuard.AssertAccess();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var m = new ExtractModel();
        // SpatialGeometry is allocated only for full extraction. The Walk step checks it to decide
        // whether spatial geometry is appended for each document.
        if (plan is null || plan.Full)
            m.SpatialGeometry = new BIMChecker.Core.Spatial.SpatialSnapshot
            {
                SnapshotId = m.SnapshotId
            };
        // A null list here means everything was extracted, and a non-null list names the
        // categories or measures of a partial plan.
        m.Project.ExtractedCategories = plan?.Full == false ? plan.Categories.ToList() : null;
        m.Project.ExtractedMeasures = plan?.Full == false ? plan.MeasureIds.ToList() : null;
        // Without a plan, every optional section counts as included.
        m.Project.RelationsIncluded = plan?.Relations ?? true;
        m.Project.LevelsIncluded = plan?.Levels ?? true;
        m.Project.SourceDocumentIds = [];
        m.Project.Dependencies = plan?.BuildDependencies();
        m.Project.RoomBoundariesIncluded = plan?.RoomBoundaries ?? true;
        // The note is a fixed text when there is no plan, the plan's FullReason when the plan is
        // full, and a different fixed text otherwise.
        m.Project.ExtractionPlanNote = plan is null ? "전체 추출" :
            plan.Full ? plan.FullReason :
            "활성 A/B 규칙의 카테고리·매핑 파라미터 추출";
        m.Project.Title = doc.Title;
        m.Project.Path = doc.PathName;
        // A failure reading the address leaves Address at its default instead of stopping the
        // extraction.
        try { m.Project.Address = doc.ProjectInformation.Address; } catch { }
        var hostId = DocumentIdentity.For(doc);
        m.Project.DocumentId = hostId;
        // The project-level record is keyed to the ProjectInformation element. HostElementId
        // equals ElementId because this element lives in the host document.
        m.ProjectQuantities = new ProjectQuantityInfo
        {
            Key = new ElementKey
            {
                DocumentId = hostId,
                UniqueId = doc.ProjectInformation.UniqueId,
                ElementId = doc.ProjectInformation.Id.Value,
                HostElementId = doc.ProjectInformation.Id.Value
            },
            Category = "Project", Name = "프로젝트 수치"
        };

        var phases = doc.Phases.Cast<Phase>().ToList();
        // Example: for phases [Existing, New Construction], a null phaseName selects New
        // Construction, and "Existing" selects the first phase with exactly that name.
        var hostPhase = string.IsNullOrEmpty(phaseName)
            ? phases.LastOrDefault()
            : phases.FirstOrDefault(p => p.Name == phaseName);
        // Thrown when the requested name matches no phase, or when the document has no phases at
        // all.
        if (hostPhase is null)
            throw new ArgumentException(
                $"공정 '{phaseName}' 이(가) 문서에 없습니다. 법규 설정에서 공정을 다시 선택해 주세요.",
                nameof(phaseName));
        m.Project.Phase = hostPhase.Name;

        // Levels are sorted by ProjectElevation, and each level produces both a LevelInfo and a
        // FloorInfo entry.
        if (plan?.Levels ?? true)
            foreach (var l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                         .OrderBy(l => l.ProjectElevation))
            {
                // IsBelowGrade tests the raw internal Elevation in feet against a -0.01 ft
                // tolerance, while the stored Elevation comes from ProjectElevation. A level at
                // -0.005 ft is therefore not below grade.
                m.Levels.Add(new LevelInfo
                {
                    Name = l.Name,
                    Elevation = M(l.ProjectElevation),
                    IsBelowGrade = l.Elevation < -0.01,
                    ElementId = l.Id.Value
                });
                // Level floors are host-only, so LinkPath is empty and HostElementId is the
                // level's own id.
                m.Floors.Add(new FloorInfo
                {
                    Key = new ElementKey
                    {
                        DocumentId = hostId,
                        LinkPath = "",
                        UniqueId = l.UniqueId,
                        ElementId = l.Id.Value,
                        HostElementId = l.Id.Value
                    },
                    Category = "Levels",
                    Name = l.Name,
                    Level = l.Name,
                    Elevation = M(l.ProjectElevation),
                    IsBelowGrade = l.Elevation < -0.01
                });
            }

        // 호스트 + 링크 재귀 추출 (중첩 링크, 순환 출력 방지)
        var ancestors = new HashSet<Document> { doc };
        // One lookup object is built from the host document and resolves link instances at every
        // depth of the walk.
        var linkedDocuments = new LinkedDocumentLookup(doc);

        // Recursive pass over one document. path joins link instance UniqueIds from the host down
        // with '/'. transform maps this document into host coordinates. rootLink is the outermost
        // link instance, null for the host, and becomes HostElementId for everything inside it.
        // hostParentType is the link type id of the enclosing link and is passed to Resolve.
        void Walk(Document current, string path, Transform transform, RevitLinkInstance rootLink,
            Phase? currentPhase, int depth, ElementId hostParentType)
        {
            // Both the stable id and the runtime id are recorded once each, even when the same
            // document is reached through several link instances.
            var currentDocId = DocumentIdentity.For(current);
            if (!m.Project.SourceDocumentIds.Contains(currentDocId))
                m.Project.SourceDocumentIds.Add(currentDocId);
            var runtimeId = DocumentIdentity.RuntimeFor(current);
            if (!m.Project.SourceDocumentIds.Contains(runtimeId))
                m.Project.SourceDocumentIds.Add(runtimeId);
            // Document elements are extracted before this document's links are recursed into, so
            // model lists fill in depth-first order.
            ExtractDocument(current, hostId, path, transform, rootLink, m, currentPhase, profile,
                plan);
            if (m.SpatialGeometry is not null)
                RevitSpatialExtractor.Append(current, hostId, path, transform, rootLink,
                    currentPhase, m);

            // 배치된 인스턴스의 TotalTransform만 사용 — Link의 BasePointLocation 제외
            foreach (var li in new FilteredElementCollector(current)
                         .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                try
                {
                    var linkType = current.GetElement(li.GetTypeId()) as RevitLinkType;
                    // The policy gets the depth, whether the type is an overlay, whether it is a
                    // nested link, and whether the instance is in the main model or a primary
                    // design option. A rejected link is skipped silently.
                    if (!TraversalPolicy.IncludeLink(depth,
                            linkType?.AttachmentType == AttachmentType.Overlay,
                            linkType?.IsNestedLink == true,
                            li.DesignOption is null || li.DesignOption.IsPrimary, true)) continue;
                    if (currentPhase is null) { m.Diagnostics.Add($"링크 공정 없음: {li.Name}"); continue; }
                    // A phased link instance is skipped unless it exists in the current phase as
                    // New or Existing. The elements inside it are then not counted.
                    bool phaseExcluded = li.HasPhases();
                    if (phaseExcluded)
                    {
                        var status = li.GetPhaseStatus(currentPhase.Id);
                        phaseExcluded = status != ElementOnPhaseStatus.New
                            && status != ElementOnPhaseStatus.Existing;
                    }
                    if (phaseExcluded) continue;
                    // LinkCount counts instances that passed the filters, while LinkLoaded counts
                    // only those whose document resolved. The difference is the number of unloaded
                    // links.
                    m.Project.LinkCount++;
                    var linked = linkedDocuments.Resolve(li, hostParentType, out var linkTypeId);
                    if (linked is null) { m.Diagnostics.Add($"링크 미로드: {li.Name}"); continue; }
                    m.Project.LinkLoaded++;
                    // The link type is looked up in the host document, and its phase map is asked
                    // for the counterpart of the host phase. If either step fails, the link is
                    // skipped with a diagnostic.
                    var linkPhase = doc.GetElement(linkTypeId) is RevitLinkType lt
                        && TraversalPolicy.TryMapPhase(lt.GetPhaseMap(), hostPhase.Id,
                            out var mapped) ? linked.GetElement(mapped) as Phase : null;
                    if (linkPhase is null) { m.Diagnostics.Add($"링크 공정 매핑 없음: {li.Name}"); continue; }
                    // ancestors holds only the documents on the current recursion path. A document
                    // may be visited again through a sibling instance, but never inside itself.
                    if (!TraversalPolicy.CanDescend(depth, ancestors.Contains(linked)))
                    { m.Diagnostics.Add($"링크 순환 또는 깊이 제한: {li.Name}"); continue; }
                    ancestors.Add(linked);
                    try
                    {
                        // Example: a link "A" directly in the host gets path "A", and a link "B"
                        // inside it gets "A/B". Its transform is the parent transform multiplied
                        // by B's total transform.
                        Walk(linked,
                            path.Length == 0 ? li.UniqueId : $"{path}/{li.UniqueId}",
                            transform.Multiply(li.GetTotalTransform()), rootLink ?? li, linkPhase, depth + 1,
                            linkTypeId);
                    }
                    finally
                    {
                        // The finally block removes the document from the path even if the nested
                        // walk throws, so later sibling links are not reported as cycles.
                        ancestors.Remove(linked);
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one link is recorded, and the loop continues with the next link
                    // instance.
                    m.Diagnostics.Add($"링크 추출 실패 {li.Name}: {ex.Message}");
                }
            }
        }

        // The host starts with an identity transform, no root link, depth 0 and an invalid parent
        // type id.
        Walk(doc, "", Transform.Identity, null, hostPhase, 0, ElementId.InvalidElementId);
        // 모서리부 전면 골목길 침범은 개별 파사드와 무관하므로 대지에서 한 번만 산정합니다.
        if (plan is null || plan.NeedsMeasure("site.corner_encroachment"))
            CornerRoadExtractor.Capture(doc, m);
        // Site-level captures read only the host document and run once, after every document has
        // been walked. The north lot line capture requires full extraction.
        if (plan is null || plan.NeedsMeasure("site.road_building_line_encroachment"))
            RoadBuildingLineExtractor.Capture(doc, m);
        if (plan is null || plan.Full)
            NorthLotLineExtractor.Capture(doc, m);
        // These populators run after all documents are walked, so they see linked elements as well
        // as host elements.
        BIMChecker.Core.Measures.ProjectGeometryQuantities.Populate(m);
        BIMChecker.Core.Measures.SpatialReferenceMeasurements.Populate(m);
        BIMChecker.Core.Measures.ImplementationMeasurements.Populate(m);
        // Floors and Ceilings are counted from BuildingParts by category name, so curtain panels
        // stored there are not included.
        m.Project.CategoryCounts = new Dictionary<string, int>
        {
            ["Rooms"] = m.Rooms.Count, ["Doors"] = m.Doors.Count, ["Windows"] = m.Windows.Count,
            ["Walls"] = m.Walls.Count, ["Stairs"] = m.Stairs.Count, ["Railings"] = m.Railings.Count,
            ["Parking"] = m.Parking.Count, ["Devices"] = m.Devices.Count,
            ["Floors"] = m.BuildingParts.Count(e => e.Category == "Floors"),
            ["Ceilings"] = m.BuildingParts.Count(e => e.Category == "Ceilings")
        };
        // The time is measured before the counts for a partial plan are pruned.
        m.ExtractSeconds = Math.Round(sw.Elapsed.TotalSeconds, 2);
        // For a partial plan, counts of categories the plan does not include are removed. Example:
        // a plan with only Rooms and Sprinklers keeps the Rooms and Devices counts and drops the
        // rest.
        if (plan is { Full: false })
        {
            foreach (var key in m.Project.CategoryCounts.Keys.ToList())
            {
                // Devices is a summary key with no category of its own, so it is kept when any of
                // the three device categories is included.
                var required = key == "Devices"
                    ? new[] { "Sprinklers", "FireAlarmDevices", "GenericModel" }.Any(plan.Includes)
                    : plan.Includes(key);
                if (!required) m.Project.CategoryCounts.Remove(key);
            }
        }
        return m;
    }

    // ---------- 문서별 추출 ----------
    private static void ExtractDocument(Document d, string hostDocId, string linkPath, Transform tf,
        RevitLinkInstance? link, ExtractModel m, Phase? phase,
        MappingProfile? profile, ExtractionPlan? plan)
    {
        // Without a plan, every category and measure counts as required. details marks full
        // extraction, which also reads fields no rule measure asks for.
        bool includes(string category) => plan?.Includes(category) ?? true;
        bool needs(string id) => plan?.NeedsMeasure(id) ?? true;
        bool details = plan is null || plan.Full;
        var phases = d.Phases.Cast<Phase>().ToList();
        // phaseIdx is -1 when there is no phase or when the phase is not in this document's list.
        var phaseIdx = phase is null ? -1 : phases.FindIndex(p => p.Id == phase.Id);
        // For an element inside a link, the owner is the outermost link instance in the host. For
        // a host element, it is the element itself.
        long ownerId(Element e) => link?.Id.Value ?? e.Id.Value;
        ElementKey key(Element e) => new()
        {
            DocumentId = hostDocId, LinkPath = linkPath, UniqueId = e.UniqueId,
            ElementId = e.Id.Value, HostElementId = ownerId(e)
        };
        // Tries LevelId first, then LEVEL_PARAM, then SCHEDULE_LEVEL_PARAM. Any exception moves on
        // to the next source, and null means no level was found.
        string? levelOf(Element e)
        {
            try
            {
                var levelId = e.LevelId;
                if (levelId is not null && levelId != ElementId.InvalidElementId)
                    return d.GetElement(levelId)?.Name;
            }
            catch { }
            // LevelId를 지원하지 않는 호스트 타입은 명시적 LEVEL_PARAM을 사용합니다.
            try
            {
                var p = e.get_Parameter(BuiltInParameter.LEVEL_PARAM)
                        ?? e.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
                // If the parameter exists but holds an invalid id, GetElement finds nothing and
                // the name is null.
                return p is null ? null : d.GetElement(p.AsElementId())?.Name;
            }
            catch { }
            return null;
        }
        string? typeOf(Element e)
        {
            try { return d.GetElement(e.GetTypeId())?.Name; } catch { return null; }
        }
        string? familyOf(Element e)
        {
            // Family instances read the family from their symbol, and other elements fall back to
            // the FamilyName of their type.
            if (e is FamilyInstance fi) return fi.Symbol?.Family?.Name;
            if (d.GetElement(e.GetTypeId()) is ElementType et) return et.FamilyName;
            return null;
        }
        // Null, invalid and unknown phase ids all map to -1, and the checks below treat -1 as
        // unconstrained.
        int phaseIndex(ElementId? id) =>
            id is null || id == ElementId.InvalidElementId ? -1 : phases.FindIndex(p => p.Id == id);
        // Rejects non-primary design options and every element when there is no phase. Rooms must
        // carry the selected phase as ROOM_PHASE_ID, because rooms belong to a single phase. Other
        // elements pass unless they were created after the selected phase or demolished in it or
        // earlier. Example: phases [Existing, New] with New selected: an element created in
        // Existing and demolished in New is rejected, while one created in New is kept.
        bool PhaseOk(Element e)
        {
            if (e.DesignOption is not null && !e.DesignOption.IsPrimary) return false;
            if (phase is null) return false;
            try
            {
                var created = phaseIndex(e.CreatedPhaseId);
                if (e is Architecture.Room room)
                    return room.get_Parameter(BuiltInParameter.ROOM_PHASE_ID)?.AsElementId() == phase.Id;
                if (created >= 0 && created > phaseIdx) return false;
                var demolished = phaseIndex(e.DemolishedPhaseId);
                if (demolished >= 0 && demolished <= phaseIdx) return false;
                return true;
            }
            catch (Exception ex)
            {
                // A phase lookup that throws excludes the element and leaves a diagnostic instead
                // of failing the whole category.
                m.Diagnostics.Add($"공정 판별 실패 {e.Id}: {ex.Message}");
                return false;
            }
        }
        // Excluded rooms go to RoomDiagnostics with a reason code and the name of the room's own
        // phase, which may be null.
        void RoomExcluded(Architecture.Room room, string code) => m.RoomDiagnostics.Add(new RoomDiagnostic
        {
            Key = key(room), Code = code, Name = $"{room.Number} {room.Name}",
            Phase = d.GetElement(room.get_Parameter(BuiltInParameter.ROOM_PHASE_ID)?.AsElementId()
                                 ?? ElementId.InvalidElementId)?.Name
        });
        // Room warnings are gathered only to explain why a room has zero area. They have no other
        // effect on which rooms are kept.
        var redundantRoomIds = new System.Collections.Generic.HashSet<long>();
        var unenclosedRoomIds = new System.Collections.Generic.HashSet<long>();
        if (includes("Rooms"))
            foreach (var warning in d.GetWarnings())
            {
                var failure = warning.GetFailureDefinitionId();
                // Both warning variants of each kind go into the same set. Warnings of any other
                // type are ignored.
                var target = failure == BuiltInFailures.RoomFailures.RoomsInSameRegion
                    || failure == BuiltInFailures.RoomFailures.RoomsInSameRegionRooms
                        ? redundantRoomIds
                        : failure == BuiltInFailures.RoomFailures.RoomNotEnclosed
                            || failure == BuiltInFailures.RoomFailures.RoomNotEnclosedRooms
                                ? unenclosedRoomIds
                                : null;
                if (target is null) continue;
                foreach (var id in warning.GetFailingElements()) target.Add(id.Value);
            }
        // The Finish location makes boundary loops follow the finish faces of bounding elements.
        var boundaryOptions = new SpatialElementBoundaryOptions
        {
            SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
        };

        if (includes("Rooms"))
        foreach (var r in new FilteredElementCollector(d)
                     .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().Cast<Architecture.Room>())
        {
            try
            {
                // The code is NonPrimaryOption for a room in a secondary option, and PhaseExcluded
                // otherwise. That includes a PhaseOk that failed with an exception.
                if (!PhaseOk(r)) { RoomExcluded(r, r.DesignOption is not null && !r.DesignOption.IsPrimary ? "NonPrimaryOption" : "PhaseExcluded"); continue; }
                // Area <= 0 means Unplaced, Redundant, Not Enclosed or errored, not "small".
                if (r.Area <= 0)
                {
                    // Reasons are checked in order: no location, then the redundant warning, then
                    // the not-enclosed warning, then ZeroAreaUnknown.
                    RoomExcluded(r, r.Location is null ? "Unplaced" :
                        redundantRoomIds.Contains(r.Id.Value) ? "Redundant" :
                        unenclosedRoomIds.Contains(r.Id.Value) ? "NotEnclosed" : "ZeroAreaUnknown");
                    continue;
                }
                // Fields no rule needs are set to 0 instead of being read. Area goes through M2,
                // which is not rounded, unlike the four-decimal M. Use starts as the name-based
                // guess.
                var info = new RoomInfo
                {
                    Key = key(r),
                    Category = "Rooms", Name = r.Name ?? "", Number = r.Number,
                    Level = r.Level?.Name, LevelKey = r.Level is null ? null : key(r.Level),
                    TypeName = null,
                    Area = needs("room.area") ? M2(r.Area) : 0, Perimeter = details ? M(r.Perimeter) : 0,
                    Height = needs("room.height") ? M(r.UnboundedHeight) : 0,
                    BaseElevation = details ? M((r.Level?.Elevation ?? 0) + r.BaseOffset) : 0,
                    Use = ClassifyRoom(r.Name ?? ""), UseInferredFromName = true,
                    UnitKey = null
                };
                // Boundaries are skipped only when a plan explicitly turns them off. Without a
                // plan they are read.
                var loops = plan?.RoomBoundaries == false ? null :
                    r.GetBoundarySegments(boundaryOptions);
                // The evidence text is taken only when exactly one parameter has that name and it
                // stores a string.
                var systemParameters = r.GetParameters("BIMChecker_LegalReviewEvidence");
                if (systemParameters.Count == 1 && systemParameters[0].StorageType == StorageType.String)
                    info.LegalReviewEvidence = systemParameters[0].AsString();
                // Three-state flag: null when the parameter is missing, duplicated, without a
                // value, not a Yes/No integer, or any integer other than 0 or 1.
                bool? Flag(string name)
                {
                    var ps = r.GetParameters(name);
                    if (ps.Count != 1 || !ps[0].HasValue || ps[0].StorageType != StorageType.Integer
                        || ps[0].Definition.GetDataType() != SpecTypeId.Boolean.YesNo) return null;
                    var value = ps[0].AsInteger();
                    return value == 1 ? true : value == 0 ? false : null;
                }
                info.IsHabitable = Flag("BIMChecker_IsHabitable");
                info.IsDaylightRequired = Flag("BIMChecker_DaylightRequired");
                info.IsVentilationRequired = Flag("BIMChecker_VentilationRequired");
                // String values of four parameter names are trimmed, blanks are removed, and
                // duplicates are dropped ignoring case. Example: "Office" and "office" count as
                // one value.
                var explicitUses = new[] { "BIMChecker_RoomUse", "Room Use", "실 용도", "실용도" }
                    .SelectMany(r.GetParameters)
                    .Where(p => p.HasValue && p.StorageType == StorageType.String)
                    .Select(p => p.AsString()?.Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // A single explicit value replaces the name-based use. Several values are joined
                // with " / " and flagged as a conflict. With none, the ClassifyRoom result stays.
                if (explicitUses.Count == 1)
                {
                    info.Use = explicitUses[0];
                    info.UseInferredFromName = false;
                }
                else if (explicitUses.Count > 1)
                {
                    info.Use = string.Join(" / ", explicitUses);
                    info.UseInferredFromName = false;
                    info.UseConflict = true;
                    m.Diagnostics.Add($"Room {r.Id.Value}: 명시 용도 파라미터 충돌 ({info.Use})");
                }
                if (loops is not null)
                    foreach (var segments in loops)
                    {
                        var loop = new List<BIMChecker.Core.Extract.Pt>();
                        foreach (var segment in segments)
                        {
                            // Each segment contributes only its start point, transformed into host
                            // coordinates and converted to metres.
                            var c = tf.OfPoint(segment.GetCurve().GetEndPoint(0));
                            loop.Add(new Pt { X = M(c.X), Y = M(c.Y), Z = M(c.Z) });
                        }
                        // Loops with fewer than three points cannot enclose an area and are
                        // dropped.
                        if (loop.Count >= 3) info.Boundary.Add(loop);
                    }
                m.Rooms.Add(info);
            }
            catch (Exception ex) { m.Diagnostics.Add($"Room {r.Id.Value}: {ex.Message}"); }
        }

        if (includes("Doors"))
        foreach (var el in new FilteredElementCollector(d)
                     .OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().Cast<FamilyInstance>())
        {
            // PhaseOk catches its own exceptions, so calling it outside the try loses nothing.
            if (!PhaseOk(el)) continue;
            try
            {
                var info = new DoorInfo
                {
                    Key = key(el),
                    Category = "Doors", Name = el.Name, TypeName = typeOf(el), FamilyName = familyOf(el),
                    Level = levelOf(el)
                };
                // Width is taken from the first parameter present, in this order: instance, then
                // type door width, then instance, then type family width. If none is found it
                // is 0.
                if (needs("door.nominal_width"))
                    info.Width = M(ParamD(el, BuiltInParameter.DOOR_WIDTH)
                                   ?? ParamD(el.Symbol, BuiltInParameter.DOOR_WIDTH)
                                   ?? ParamD(el, BuiltInParameter.FAMILY_WIDTH_PARAM)
                                   ?? ParamD(el.Symbol, BuiltInParameter.FAMILY_WIDTH_PARAM)
                                   ?? 0);
                // Height, fire rating, rooms, host wall and location are read only in full
                // extraction.
                if (details)
                {
                    info.Height = M(ParamD(el, BuiltInParameter.DOOR_HEIGHT)
                                    ?? ParamD(el.Symbol, BuiltInParameter.DOOR_HEIGHT) ?? 0);
                    // Fire rating prefers the type parameter and falls back to the instance one.
                    // Blank strings count as missing.
                    info.FireRating = ParamS(el.Symbol, BuiltInParameter.DOOR_FIRE_RATING)
                                      ?? ParamS(el, BuiltInParameter.DOOR_FIRE_RATING);
                    try
                    {
                        // Rooms are resolved in the selected phase. The stored UniqueIds are those
                        // of rooms in the current document, and rooms in other links are not seen.
                        info.FromRoom = (phase is null ? el.FromRoom : el.get_FromRoom(phase))?.UniqueId;
                        info.ToRoom = (phase is null ? el.ToRoom : el.get_ToRoom(phase))?.UniqueId;
                    }
                    catch { /* 링크·Phase 문서에서 Room 정보를 읽을 수 없으면 결과에서 Room 평가를 보류 */ }
                    info.HostWall = (el.Host as Element)?.UniqueId;
                    if (el.Location is LocationPoint p)
                    {
                        var c = tf.OfPoint(p.Point);
                        info.Location = new Pt { X = M(c.X), Y = M(c.Y), Z = M(c.Z) };
                    }
                }
                m.Doors.Add(info);
            }
            catch (Exception ex) { m.Diagnostics.Add($"Door {el.Id.Value}: {ex.Message}"); }
        }

        if (includes("Windows"))
        foreach (var el in new FilteredElementCollector(d)
                     .OfCategory(BuiltInCategory.OST_Windows).WhereElementIsNotElementType().Cast<FamilyInstance>())
        {
            if (!PhaseOk(el)) continue;
            try
            {
                var info = new WindowInfo
                {
                    Key = key(el),
                    Category = "Windows", Name = el.Name, TypeName = typeOf(el), FamilyName = familyOf(el),
                    Level = levelOf(el)
                };
                // Sill height is read only from the instance parameter and becomes 0 when absent.
                if (needs("window.sill_height"))
                    info.SillHeight = M(ParamD(el, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM) ?? 0);
                if (details)
                {
                    info.Width = M(ParamD(el, BuiltInParameter.FAMILY_WIDTH_PARAM)
                                   ?? ParamD(el.Symbol, BuiltInParameter.FAMILY_WIDTH_PARAM) ?? 0);
                    info.Height = M(ParamD(el, BuiltInParameter.FAMILY_HEIGHT_PARAM)
                                    ?? ParamD(el.Symbol, BuiltInParameter.FAMILY_HEIGHT_PARAM) ?? 0);
                    // The window's room is its FromRoom if there is one, otherwise its ToRoom.
                    try { info.Room = (phase is null ? el.FromRoom : el.get_FromRoom(phase))?.UniqueId
                        ?? (phase is null ? el.ToRoom : el.get_ToRoom(phase))?.UniqueId; }
                    catch { /* 문서에서 Room 정보를 읽을 수 없으면 결과에서 Room 평가를 보류 */ }
                    // The fallback resolver gets only rooms from this link path. Those rooms were
                    // added by the rooms loop earlier in this method, so the set is empty when
                    // Rooms is not included.
                    if (string.IsNullOrEmpty(info.Room) && phase is not null)
                    {
                        info.Room = WindowRoomResolver.Resolve(d, el, phase,
                            m.Rooms.Where(r => r.Key.LinkPath == linkPath).Select(r => r.Key.UniqueId),
                            out var reason);
                        if (!string.IsNullOrEmpty(reason))
                            m.Diagnostics.Add($"Window {el.Id.Value}: {reason}");
                    }
                    info.HostWall = (el.Host as Element)?.UniqueId;
                }
                m.Windows.Add(info);
            }
            catch (Exception ex) { m.Diagnostics.Add($"Window {el.Id.Value}: {ex.Message}"); }
        }

        if (includes("Walls"))
        foreach (var el in new FilteredElementCollector(d)
                     .OfClass(typeof(Wall)).Cast<Wall>())
        {
            if (!PhaseOk(el)) continue;
            try
            {
                var info = new WallInfo
                {
                    Key = key(el),
                    Category = "Walls", Name = el.Name, TypeName = el.WallType?.Name, Level = levelOf(el)
                };
                if (details)
                {
                    info.Thickness = M(el.Width);
                    info.FireRating = ParamS(el.WallType, BuiltInParameter.FIRE_RATING);
                }
                // Every structural usage other than NonBearing counts as structural.
                info.IsStructural = el.StructuralUsage != StructuralWallUsage.NonBearing;
                // A failure reading the wall type's function leaves IsExterior unset.
                try { info.IsExterior = el.WallType?.Function == WallFunction.Exterior; }
                catch { }
                if (details)
                    info.Length = M((el.Location as LocationCurve)?.Curve.Length ?? 0);
                m.Walls.Add(info);

                // 커튼월 패널도 개구부 판정에 사용합니다. 커튼월 패널 카테고리만 기록하고
                // 이미 기록된 패널은 다시 추가하지 않습니다.
                if (details && phase is not null && el.CurtainGrid is not null)
                    foreach (var panelId in el.CurtainGrid.GetPanelIds())
                    {
                        // Panel ids come from the grid of an already accepted wall, but each panel
                        // still gets its own phase check.
                        var panel = d.GetElement(panelId);
                        // Grid slots can hold elements whose category is not curtain wall panels,
                        // and these are skipped along with nulls, out-of-phase panels and
                        // duplicates.
                        if (panel is null || !PhaseOk(panel)
                            || panel.Category?.Id.Value != (long)BuiltInCategory.OST_CurtainWallPanels
                            || m.BuildingParts.Any(p => p.Key.LinkPath == linkPath && p.Key.UniqueId == panel.UniqueId))
                            continue;
                        try
                        {
                            var panelInfo = new BuildingPartInfo
                            {
                                Key = key(panel), Category = "CurtainPanels", Name = panel.Name,
                                TypeName = typeOf(panel), Level = levelOf(panel),
                                HostWall = el.UniqueId
                            };
                            // The room is assigned only when every sample point agrees on one
                            // extracted room of this link path. Otherwise it is null and a
                            // diagnostic is added.
                            panelInfo.Room = CurtainPanelRoom(d, panel, el, phase,
                                m.Rooms.Where(r => r.Key.LinkPath == linkPath).Select(r => r.Key.UniqueId));
                            if (panelInfo.Room is null)
                                m.Diagnostics.Add($"Curtain panel {panel.Id.Value}: 전체 패널의 단일 Room 연결을 확인하지 못함");
                            // The capture writes its results into panelInfo.Dimensions. If it
                            // yields no daylight-area entry, that absence is reported on the next
                            // line.
                            GlazingGeometryExtractor.Capture(panel, panelInfo, m.SnapshotId,
                                el.Orientation, "panel.daylight_area");
                            if (!panelInfo.Dimensions.Any(
                                x => x.MeasureId == "panel.daylight_area"))
                                m.Diagnostics.Add(
                                    $"Curtain panel {panel.Id.Value}: 유리 투영 면적 확인 불가 " +
                                    $"(패널 진단 참조)");
                            // The panel is recorded even when its room or glazing area could not
                            // be found, so it still counts as an opening.
                            m.BuildingParts.Add(panelInfo);
                        }
                        catch (Exception ex)
                        {
                            m.Diagnostics.Add($"Curtain panel {panel.Id.Value}: {ex.Message}");
                        }
                    }
            }
            catch (Exception ex) { m.Diagnostics.Add($"Wall {el.Id.Value}: {ex.Message}"); }
        }

        if (includes("Stairs"))
        foreach (var el in new FilteredElementCollector(d)
                     .OfClass(typeof(Architecture.Stairs)).Cast<Architecture.Stairs>())
        {
            if (!PhaseOk(el)) continue;
            try
            {
                var info = new StairInfo
                {
                    Key = key(el),
                    Category = "Stairs", Name = el.Name, TypeName = typeOf(el),
                    Level = d.GetElement(el.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId)?.Name
                };
                // Each numeric stair field is read only when a rule measure or full extraction
                // asks for it. Unread fields stay at their defaults.
                if (needs("stair.riser_height")) info.RiserHeight = M(el.ActualRiserHeight);
                if (needs("stair.tread_depth")) info.TreadDepth = M(el.ActualTreadDepth);
                if (details) info.Height = M(el.Height);
                if (needs("stair.clear_width"))
                {
                    // 경로가 여럿이면 가장 좁은 유효 폭을 사용합니다.
                    double w = 0;
                    // 0 is the starting marker, so a run with zero width is replaced by the next
                    // run. Example: runs of 4 ft and 3.5 ft give 3.5 ft, which M turns into 1.0668
                    // m. A stair with no runs gets 0.
                    foreach (var rid in el.GetStairsRuns())
                        if (d.GetElement(rid) is Architecture.StairsRun r)
                            w = w == 0 ? r.ActualRunWidth : Math.Min(w, r.ActualRunWidth);
                    info.RunWidth = M(w);
                }
                if (details)
                {
                    // 런·실 참조는 다층 계단 탐색·쿼터 산정에 필요하므로 details 하에서만 추출
                    info.BaseLevel = info.Level;
                    // The top level name comes from STAIRS_TOP_LEVEL_PARAM. An invalid or missing
                    // id gives null.
                    info.TopLevel = d.GetElement(el.get_Parameter(
                        BuiltInParameter.STAIRS_TOP_LEVEL_PARAM)?.AsElementId()
                        ?? ElementId.InvalidElementId)?.Name;
                    // LevelKey and BaseLevelKey are set together, and only when the base parameter
                    // resolves to a Level.
                    if (d.GetElement(el.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM)?.AsElementId()
                        ?? ElementId.InvalidElementId) is Level baseLevel)
                        info.LevelKey = info.BaseLevelKey = key(baseLevel);
                    if (d.GetElement(el.get_Parameter(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM)?.AsElementId()
                        ?? ElementId.InvalidElementId) is Level topLevel)
                        info.TopLevelKey = key(topLevel);
                    // The key is set only when the stair belongs to a multistory stair that the
                    // document can still resolve.
                    if (el.MultistoryStairsId != ElementId.InvalidElementId
                        && d.GetElement(el.MultistoryStairsId) is Element multistoryStair)
                        info.MultistoryStairsKey = key(multistoryStair);
                    foreach (var rid in el.GetStairsRuns())
                    {
                        try
                        {
                            // A landing/run reference is itself a topology input. If Revit no
                            // longer resolves it, exact auto-traversal must abstain.
                            if (d.GetElement(rid) is not Architecture.StairsRun runEl)
                            { info.TopologyIssues.Add($"MissingRun:{rid.Value}"); continue; }
                            // Run values use the fixed 0.3048 foot-to-metre factor without
                            // rounding, so they can differ slightly from M-rounded values. The
                            // offsets are not passed through the link transform.
                            var record = new StairRunData
                            {
                                Key = key(runEl), ParentStairKey = key(el),
                                Width = runEl.ActualRunWidth * 0.3048,
                                BaseOffset = runEl.BaseElevation * 0.3048,
                                TopOffset = runEl.TopElevation * 0.3048
                            };
                            info.Runs.Add(record);
                            // Each path curve becomes its own tessellated point list, mapped into
                            // host coordinates and then converted to metres.
                            foreach (var curve in runEl.GetStairsPath())
                                record.ProjectedPath.Add(curve.Tessellate()
                                    .Select(p => tf.OfPoint(p)).Select(p => new Pt
                                    {
                                        X = p.X * 0.3048, Y = p.Y * 0.3048, Z = p.Z * 0.3048
                                    }).ToList());
                        }
                        catch (Exception ex) { info.TopologyIssues.Add($"Run:{rid.Value}:{ex.Message}"); }
                    }
                    // Landings that no longer resolve are recorded as topology issues instead of
                    // being dropped silently.
                    foreach (var lid in el.GetStairsLandings())
                    {
                        var landing = d.GetElement(lid);
                        if (landing is not null) info.LandingKeys.Add(key(landing));
                        else info.TopologyIssues.Add($"MissingLanding:{lid.Value}");
                    }
                    // 자동 연결은 문서 구조에서 확정한다. 명칭은 계획전문가 표시·검토에만 사용한다.
                    info.StairKind = ClassifyStair($"{el.Name} {info.TypeName}");
                }
                // Both branches set StairKind from the name and type name, so every extracted
                // stair has a kind, possibly empty.
                if (!details) info.StairKind = ClassifyStair($"{el.Name} {info.TypeName}");
                m.Stairs.Add(info);
            }
            catch (Exception ex) { m.Diagnostics.Add($"Stairs {el.Id.Value}: {ex.Message}"); }
        }

        if (includes("Railings"))
        foreach (var el in new FilteredElementCollector(d)
                     .OfClass(typeof(Architecture.Railing)).Cast<Architecture.Railing>())
        {
            if (!PhaseOk(el)) continue;
            try
            {
                var info = new RailingInfo
                {
                    Key = key(el),
                    Category = "Railings", Name = el.Name, TypeName = d.GetElement(el.GetTypeId())?.Name, Level = levelOf(el)
                };
                // 난간 Height: 타입 파라미터 기준
                if (!needs("railing.height")) { info.Height = 0; m.Railings.Add(info); continue; }
                // The type's rail height parameter is tried first, then named parameters on the
                // type in the order given.
                var h = ParamD(d.GetElement(el.GetTypeId()), BuiltInParameter.RAILING_RAIL_HEIGHT_PARAM)
                        ?? LookupD(d.GetElement(el.GetTypeId()), "Railing Height", "난간 높이", "높이");
                info.Height = M(h ?? 0);
                m.Railings.Add(info);
            }
            catch (Exception ex) { m.Diagnostics.Add($"Railing {el.Id.Value}: {ex.Message}"); }
        }

        if (includes("Parking"))
        foreach (var el in new FilteredElementCollector(d)
                     .OfCategory(BuiltInCategory.OST_Parking).WhereElementIsNotElementType().Cast<FamilyInstance>())
        {
            if (!PhaseOk(el)) continue;
            try
            {
                var info = new ParkingInfo
                {
                    Key = key(el),
                    Category = "Parking", Name = el.Name, TypeName = typeOf(el), FamilyName = familyOf(el),
                    Level = levelOf(el)
                };
                // Stall size is read from the symbol when either stall measure is needed, or in
                // full extraction. Otherwise it stays at its default.
                if (details || needs("parking.stall_width") || needs("parking.stall_length"))
                {
                    info.Width = M(ParamD(el.Symbol, BuiltInParameter.FAMILY_WIDTH_PARAM)
                                   ?? LookupD(el.Symbol, "Width", "너비", "폭") ?? 0);
                    // Length has no built-in parameter here and comes only from named parameters.
                    info.Length = M(LookupD(el.Symbol, "Length", "길이", "Depth") ?? 0);
                }
                m.Parking.Add(info);
            }
            catch (Exception ex) { m.Diagnostics.Add($"Parking {el.Id.Value}: {ex.Message}"); }
        }

        // The category name without its OST_ prefix is used for both the include test and the
        // stored Category. Example: OST_Sprinklers becomes "Sprinklers", which matches the Devices
        // check in ExtractInternal.
        void ExtractDevices(BuiltInCategory cat, string kind)
        {
            if (!includes(cat.ToString().Replace("OST_", ""))) return;
            foreach (var el in new FilteredElementCollector(d)
                         .OfCategory(cat).WhereElementIsNotElementType())
            {
                if (!PhaseOk(el)) continue;
                try
                {
                    var info = new DeviceInfo
                    {
                        Key = key(el),
                        Category = cat.ToString().Replace("OST_", ""), Kind = kind, Name = el.Name,
                        TypeName = typeOf(el), FamilyName = familyOf(el),
                        Level = levelOf(el)
                    };
                    if (details && el.Location is LocationPoint lp)
                    {
                        var c = tf.OfPoint(lp.Point);
                        info.Location = new Pt { X = M(c.X), Y = M(c.Y), Z = M(c.Z) };
                    }
                    m.Devices.Add(info);
                }
                catch (Exception ex)
                { m.Diagnostics.Add($"설비 추출 실패 {el.Id}: {ex.Message}"); }
            }
        }
        ExtractDevices(BuiltInCategory.OST_Sprinklers, "sprinkler");
        ExtractDevices(BuiltInCategory.OST_FireAlarmDevices, "detector");

        if (includes("GenericModel"))
        foreach (var el in new FilteredElementCollector(d)
                     .OfCategory(BuiltInCategory.OST_GenericModel).WhereElementIsNotElementType())
        {
            if (!PhaseOk(el)) continue;
            // Kind is found by substring tests on the lower-cased name and family. Elevator terms
            // are checked before extinguisher terms, and elements matching neither are skipped.
            var text = (el.Name + " " + familyOf(el)).ToLowerInvariant();
            var kind = text.Contains("승강기") || text.Contains("엘리베이터") || text.Contains("elevator")
                ? "elevator" : text.Contains("소화기") || text.Contains("extinguisher") ? "extinguisher" : "";
            if (kind == "") continue;
            m.Devices.Add(new DeviceInfo
            {
                Key = key(el),
                Category = "GenericModel", Kind = kind, Name = el.Name,
                FamilyName = familyOf(el), Level = levelOf(el)
            });
        }

        // Floors and ceilings are read only in full extraction.
        if (details)
            foreach (var cat in new[] { BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings })
                foreach (var el in new FilteredElementCollector(d)
                             .OfCategory(cat).WhereElementIsNotElementType())
                {
                    if (!PhaseOk(el)) continue;
                    var level = d.GetElement(el.LevelId) as Level;
                    // The reference elevation puts the level's ProjectElevation through the link
                    // transform and converts it to metres without rounding. Example: a level at 10
                    // ft in a link raised by 2 ft gives 12 ft, or 3.6576 m.
                    m.BuildingParts.Add(new BuildingPartInfo
                    {
                        Key = key(el), Category = cat == BuiltInCategory.OST_Floors ? "Floors" : "Ceilings",
                        Name = el.Name, TypeName = typeOf(el), Level = levelOf(el), LevelKey = level is null ? null : key(level),
                        ReferenceLevelElevation = level is null
                            ? null
                            : tf.OfPoint(new XYZ(0, 0, level.ProjectElevation)).Z * 0.3048
                    });
                }

        // Runs after every category of this document has been added. Only elements with this link
        // path are measured, because their ElementIds belong to this document. Elements of other
        // links are handled in their own pass.
        foreach (var e in DimensionValues.Elements(m).Where(e => e.Key.LinkPath == linkPath))
        {
            try
            {
                if (d.GetElement(new ElementId(e.Key.ElementId)) is { } el)
                    RevitDimensionExtractor.Capture(el, e, m.SnapshotId);
            }
            catch (Exception ex)
            { m.Diagnostics.Add($"치수 계산 실패 {e.Key}: {ex.Message}"); }
        }
        // 목표에서 요구한 measure 파라미터만 추출(임의 파라미터 전체 수집 방지)
        if (profile is not null)
            foreach (var e in DimensionValues.Elements(m).Where(e => e.Key.LinkPath == linkPath))
            {
                // Mapped parameters are scanned only when a profile is given. Failures are
                // recorded per element and do not stop the loop.
                try { ParameterScanner.Capture(d, e, profile); }
                catch (Exception ex)
                { m.Diagnostics.Add($"파라미터 추출 실패 {e.Key}: {ex.Message}"); }
            }
    }

    /// <summary>
    /// Places sample points on a panel and probes both sides of its wall for a room. The samples
    /// are the centre and four points at 90 percent of the way from the centre toward the corners.
    /// Each sample must find exactly one candidate room on the two sides combined, and every sample
    /// must find the same room. Otherwise the result is null.
    /// </summary>
    private static string? CurtainPanelRoom(
        Document doc, Element panel, Wall wall, Phase phase, IEnumerable<string> rooms)
    {
        var candidates = new HashSet<string>(rooms);
        var box = panel.get_BoundingBox(null);
        if (box is null) return null;
        // The bounding box can carry its own transform, so the centre and corners are mapped
        // through it into document coordinates.
        var center = box.Transform.OfPoint((box.Min + box.Max) * 0.5);
        var normal = wall.Orientation.Normalize();
        // The tangent is horizontal and runs along the wall, perpendicular to the wall's facing
        // direction.
        var tangent = XYZ.BasisZ.CrossProduct(normal).Normalize();
        var corners = new[] { box.Min.X, box.Max.X }
            .SelectMany(x => new[] { box.Min.Y, box.Max.Y }, (x, y) => new { x, y })
            .SelectMany(a => new[] { box.Min.Z, box.Max.Z }, (a, z) =>
                box.Transform.OfPoint(new XYZ(a.x, a.y, z))).ToList();
        // 0.45 times the full extent is 90 percent of the half-extent, which keeps the samples
        // just inside the panel's edges.
        var halfWidth = (corners.Max(p => p.DotProduct(tangent))
            - corners.Min(p => p.DotProduct(tangent))) * 0.45;
        var halfHeight = (corners.Max(p => p.Z) - corners.Min(p => p.Z)) * 0.45;
        // Probes sit 0.1 m beyond each wall face. Example: a 0.2 m wall is 0.656 ft wide, so the
        // offset is 0.328 ft plus 0.328 ft, or 0.2 m from the centre line.
        var offset = wall.Width / 2 + 0.1 / 0.3048;
        string? unique = null;
        foreach (var sample in new[] { XYZ.Zero,
            tangent * halfWidth + XYZ.BasisZ * halfHeight,
            tangent * halfWidth - XYZ.BasisZ * halfHeight,
            -tangent * halfWidth + XYZ.BasisZ * halfHeight,
            -tangent * halfWidth - XYZ.BasisZ * halfHeight })
        {
            var sideRooms = new HashSet<string>();
            foreach (var side in new[] { -1.0, 1.0 })
            {
                var room = doc.GetRoomAtPoint(center + sample + normal * offset * side, phase);
                // Rooms not among the candidates, such as rooms excluded by phase, are ignored as
                // if no room were there.
                if (room is not null && candidates.Contains(room.UniqueId))
                    sideRooms.Add(room.UniqueId);
            }
            // 한 표본이라도 실내 양쪽 또는 실외 단독 해석이면 panel 전체를 실명 할당하지 않고
            // 기존 창문 자동연결이 담당하는 계산 검토로 보냅니다.
            if (sideRooms.Count != 1) return null;
            // Different samples that resolve to different rooms also give null.
            if (unique is not null && unique != sideRooms.Single()) return null;
            unique = sideRooms.Single();
        }
        return unique;
    }

    /// <summary>
    /// Converts internal feet to metres and rounds to four decimals. Example: 10 ft becomes 3.048.
    /// </summary>
    private static double M(double ft) => Math.Round(UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Meters), 4);
    /// <summary>
    /// Converts area to square metres without rounding.
    /// </summary>
    private static double M2(double ft2) => UnitUtils.ConvertFromInternalUnits(ft2, UnitTypeId.SquareMeters);

    /// <summary>
    /// Returns a value only for a parameter that has one and stores a double. Anything else,
    /// including exceptions, gives null so the caller's ?? chain moves to the next source.
    /// </summary>
    private static double? ParamD(Element? e, BuiltInParameter bip)
    {
        try
        {
            var p = e?.get_Parameter(bip);
            return p is { HasValue: true, StorageType: StorageType.Double } ? p.AsDouble() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Blank strings are turned into null so the caller's fallback source is tried.
    /// </summary>
    private static string? ParamS(Element? e, BuiltInParameter bip)
    {
        try
        {
            var v = e?.get_Parameter(bip)?.AsString();
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        catch { return null; }
    }

    // 라이브러리별 파라미터명이 다르므로 여러 후보를 시도
    private static double? LookupD(Element? e, params string[] names)
    {
        if (e is null) return null;
        // Names are tried in the order given, and the first visible parameter that has a double
        // value wins.
        foreach (var n in names)
        {
            try
            {
                var p = e.LookupParameter(n);
                if (p is { HasValue: true, StorageType: StorageType.Double })
                    return p.AsDouble();
            }
            catch { }
        }
        return null;
    }

    // 용도 분류 — 실명에 키워드 포함 여부로 판정, 첫 매칭 항목의 첫 단어를 사용
    private static readonly string[] RoomUseDict =
    {
        "거실|LIVING|L.D.K|LDK|거실/식당",
        "주방|KITCHEN|식당|DINING",
        "현관|ENTRANCE|ENTRY",
        "욕실|화장실|BATH|TOILET|WC",
        "복도|CORRIDOR|HALL",
        "계단실|STAIR",
        "발코니|BALCONY|베란다",
        "다용도실|UTILITY|세탁",
        "드레스룸|DRESS|옷방",
        "침실|BED|ROOM|방|R1|R2|R3",
        "주차장|PARKING|주차",
        "기계실|MECH|펌프|PUMP",
        "전기실|ELEC|EPS|TPS",
        "승강기|EL|엘리베이터|ELEVATOR",
        "사무실|OFFICE",
        "창고|STORAGE|STORE",
        "경비실|관리",
        "옥상|ROOF"
    };

    /// <summary>
    /// Matching is a case-insensitive substring test, and the first entry that matches wins, so the
    /// order of RoomUseDict matters. For example, "BATHROOM" contains "ROOM", so the bath entry
    /// stands above the 침실 entry. An empty result means no match.
    /// </summary>
    internal static string ClassifyRoom(string name)
    {
        // Both the name and each keyword are upper-cased, so the match ignores case. An empty name
        // matches no keyword and returns an empty string.
        var n = name.ToUpperInvariant();
        foreach (var entry in RoomUseDict)
        {
            var parts = entry.Split('|');
            if (parts.Any(p => n.Contains(p.ToUpperInvariant())))
                return parts[0];
        }
        return "";
    }

    internal static string ClassifyStair(string text)
    {
        // 특별피난 is tested before 피난 because it contains that word and would otherwise be classified
        // under the broader kind.
        if (text.Contains("특별피난")) return "특별피난계단";
        if (text.Contains("피난")) return "피난계단";
        if (text.Contains("직통") || text.Contains("주계단") || text.Contains("계단실"))
            return "직통계단";
        // An empty string means the stair name and type name match no keyword.
        return "";
    }
}
