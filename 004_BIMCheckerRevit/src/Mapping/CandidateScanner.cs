/*
 * Scans a Revit model and its loaded links, recursively, for elements of one built-in category in
 * a review phase. It records one candidate for each distinct parameter, per link path and per
 * instance or type side. Scan resolves the category and phase, then runs the local Visit, which
 * collects the current document through Collect before walking that document's link instances.
 * Each accepted link is resolved, its phase is mapped through the link type, and it is visited one
 * level deeper. Both local functions share the found dictionary, the ancestors set, the sample
 * budget and the result, so de-duplication and counts span the whole traversal. An unknown
 * category throws; other problems become entries in result.Diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;

namespace BIMChecker.Revit.Mapping
{
    /// <summary>
    /// 적용 대상 모델(호스트와 연결 모델)에서 지정한 범주의 요소가 가진 파라미터를 모은다.
    /// 검토 공정에 새로 있거나 기존으로 있는 요소만 뽑되, 룸은 룸의 공정(Phase)이
    /// 검토 공정과 일치할 때만 쓴다. 연결 모델은 링크 유형의 공정 매핑으로 공정을 찾는다.
    /// 링크 배치와 요소 수는 표본 한도까지만 본다.
    /// </summary>
    internal static class CandidateScanner
    {
        /// <summary>
        /// When the phase cannot be found, the result holds only a diagnostic; otherwise it holds
        /// the candidates, sorted.
        /// </summary>
        public static CandidateScanResult Scan(Document doc, string category, string phaseName)
        {
            RevitThreadGuard.AssertAccess();
            var result = new CandidateScanResult();
            // The category is given without its prefix, e.g. "Rooms" parses as OST_Rooms; a name
            // with no matching BuiltInCategory throws instead of producing a diagnostic.
            if (!Enum.TryParse("OST_" + category, out BuiltInCategory cat))
                throw new ArgumentException("지원하지 않는 카테고리: " + category);

            // A null or empty phase name picks the last phase in the document's phase order;
            // otherwise the first phase whose name matches exactly is used.
            var phase = string.IsNullOrEmpty(phaseName)
                ? doc.Phases.Cast<Phase>().LastOrDefault()
                : doc.Phases.Cast<Phase>().FirstOrDefault(p => p.Name == phaseName);
            if (phase == null) { result.Diagnostics.Add("검토 공정을 찾을 수 없음: " + phaseName); return result; }
            result.Phase = phase.Name;

            var found = new Dictionary<string, ParameterCandidate>();
            // Holds only the documents on the current link chain, so a link back to an ancestor is
            // caught while a model linked under two separate branches is still visited each time.
            var ancestors = new HashSet<Document> { doc };
            var linkedDocuments = new LinkedDocumentLookup(doc);
            var budget = new Core.Extract.CandidateSampleBudget();

            void Visit(Document current, Phase currentPhase, string path, int depth, ElementId hostParentType)
            {
                // Each visited document uses one placement from the shared budget; once a
                // placement is refused, neither this document's elements nor its links are
                // scanned.
                if (!budget.BeginPlacement())
                {
                    result.Diagnostics.Add("전체 표본 한도 도달: " + path);
                    return;
                }
                // The counters are copied after each successful take, so they show how far
                // sampling got even when a limit stops it.
                result.VisitedPlacements = budget.Placements;

                Collect(current, currentPhase, path);

                foreach (RevitLinkInstance link in new FilteredElementCollector(current).OfClass(typeof(RevitLinkInstance)))
                {
                    // Paths chain instance UniqueIds with slashes, e.g. host link A and then its
                    // link B give "A/B"; the host itself has the empty path.
                    var linkPath = path.Length == 0 ? link.UniqueId : path + "/" + link.UniqueId;
                    // Any exception while handling one link becomes a diagnostic, and the loop
                    // moves on to the next link.
                    try
                    {
                        var type = current.GetElement(link.GetTypeId()) as RevitLinkType;
                        // Nested link instances are skipped here because they are reached by
                        // descending through their parent link's document.
                        if (type?.IsNestedLink == true) continue;
                        // Below the top level, overlay links are dropped with a diagnostic, so
                        // only the host's own overlays are followed.
                        if (depth > 0 && type != null && type.AttachmentType == AttachmentType.Overlay)
                        {
                            result.Diagnostics.Add("중첩 Overlay 제외: " + linkPath);
                            continue;
                        }
                        if (link.DesignOption != null && !link.DesignOption.IsPrimary) continue;
                        // A link instance that has phases must be New or Existing in the current
                        // phase, the same rule Collect applies to non-room elements.
                        if (link.HasPhases()
                            && link.GetPhaseStatus(currentPhase.Id) is not (ElementOnPhaseStatus.New or ElementOnPhaseStatus.Existing))
                            continue;

                        var linked = linkedDocuments.Resolve(link, hostParentType, out var nestedHostType);
                        if (linked is null) { result.Diagnostics.Add("링크 미로드: " + link.Name + " / " + linkPath); continue; }

                        ElementId linkedPhaseId = default;
                        // The type that supplies the phase map is looked up in the top-level
                        // document using the id the resolver returns. The top-level review phase
                        // is then mapped into the linked document, and a missing mapping or a
                        // target that is not a Phase ends this link.
                        var linkedType = doc.GetElement(nestedHostType) as RevitLinkType;
                        if (!TraversalPolicy.TryMapPhase(linkedType?.GetPhaseMap(), phase.Id, out linkedPhaseId)
                            || linked.GetElement(linkedPhaseId) is not Phase linkedPhase)
                        { result.Diagnostics.Add("링크 공정 매핑 없음: " + linkPath); continue; }
                        if (!TraversalPolicy.CanDescend(depth, ancestors.Contains(linked)))
                        {
                            result.Diagnostics.Add("링크 순환 또는 깊이 제한: " + linkPath);
                            continue;
                        }

                        ancestors.Add(linked);
                        // The finally block removes linked from ancestors even when the descent
                        // throws, so the set again matches the current chain.
                        try { Visit(linked, linkedPhase, linkPath, depth + 1, nestedHostType); }
                        finally { ancestors.Remove(linked); }
                    }
                    catch (Exception ex) { result.Diagnostics.Add("링크 후보 조회 실패: " + linkPath + " / " + ex.Message); }
                }
            }

            void Collect(Document source, Phase sourcePhase, string path)
            {
                foreach (var el in new FilteredElementCollector(source).OfCategory(cat).WhereElementIsNotElementType())
                {
                    // Elements in a non-primary design option are ignored, just as link instances
                    // are.
                    if (el.DesignOption != null && !el.DesignOption.IsPrimary) continue;

                    // A room counts only when its ROOM_PHASE equals the phase; a room without that
                    // parameter compares null with the id and is skipped. Rooms bypass the
                    // phase-status test on the next line.
                    if (el is Room rm && rm.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() != sourcePhase.Id) continue;
                    if (el is not Room && el.HasPhases() && el.GetPhaseStatus(sourcePhase.Id) is not (ElementOnPhaseStatus.New or ElementOnPhaseStatus.Existing)) continue;
                    // Running out of the element budget ends this document's collection at once,
                    // not just the current element.
                    if (!budget.TakeElement())
                    {
                        result.Diagnostics.Add("요소 표본 한도 도달: " + source.Title + " / " + path);
                        return;
                    }
                    result.SampledElements = budget.Elements;

                    // Instance and type parameters are gathered as separate sides; a type id that
                    // resolves to nothing gives a null entry, which is skipped below.
                    var sources = new[] { (el, "instance"), (source.GetElement(el.GetTypeId()), "type") };
                    foreach (var (s, applyTo) in sources)
                    {
                        if (s is null) continue;
                        foreach (Parameter p in s.Parameters)
                        {
                            // Only numeric and text storage is offered, so ElementId and None
                            // storage are left out.
                            if (p.StorageType is not (StorageType.Double or StorageType.Integer or StorageType.String)) continue;
                            var dt = p.Definition.GetDataType();
                            // The first matching test wins: every string is text, and yes/no is
                            // checked before the integer fallback. So an integer yes/no parameter
                            // becomes yesno, any other integer becomes integer, and a double with
                            // no listed spec becomes unsupported.
                            var kind = p.StorageType == StorageType.String ? "text"
                                : dt == SpecTypeId.Length ? "length"
                                : dt == SpecTypeId.Area ? "area"
                                : dt == SpecTypeId.Volume ? "volume"
                                : dt == SpecTypeId.Angle ? "angle"
                                : dt == SpecTypeId.Boolean.YesNo ? "yesno"
                                : p.StorageType == StorageType.Integer ? "integer"
                                : dt == SpecTypeId.Number ? "number"
                                : "unsupported";

                            string shared = p.IsShared ? p.GUID.ToString() : null;
                            // Built-in parameters have negative ids; Enum.GetName yields null for
                            // a value outside the enum, and such a parameter falls back to its raw
                            // id in the key.
                            string builtIn = p.Id.Value < 0 ? Enum.GetName(typeof(BuiltInParameter), (int)p.Id.Value) : null;
                            // The key prefers the shared GUID, then the built-in name, then the
                            // id, e.g. "A|type|<guid>". A parameter therefore gives one candidate
                            // per link path and side, sampled from the first element that has it.
                            var key = path + "|" + applyTo + "|" + (shared ?? builtIn ?? p.Id.Value.ToString());
                            if (found.ContainsKey(key)) continue;
                            // When there is no value the sample is a fixed marker, a null string
                            // becomes empty, and a non-text value with no display string gets a
                            // second fixed marker.
                            string value = p.HasValue ? (p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "값 있음") : "미입력";
                            // Samples longer than 60 characters keep the first 60 plus an
                            // ellipsis, so a 75-character value becomes 61 characters.
                            found[key] = new ParameterCandidate
                            {
                                Category = category,
                                SourceDocument = source.Title,
                                LinkPath = path,
                                Phase = sourcePhase.Name,
                                Name = p.Definition.Name,
                                SharedGuid = shared,
                                BuiltIn = builtIn,
                                ApplyTo = applyTo,
                                ValueKind = kind,
                                Sample = value.Length > 60 ? value.Substring(0, 60) + "…" : value
                            };
                        }
                    }
                }
            }

            // Traversal starts at depth 0 with an invalid parent type id, because the host has no
            // link type of its own.
            Visit(doc, phase, "", 0, ElementId.InvalidElementId);
            // Sorting by name, then link path, then side places the same parameter from different
            // models next to each other.
            result.Candidates = found.Values.OrderBy(p => p.Name).ThenBy(p => p.LinkPath).ThenBy(p => p.ApplyTo).ToList();
            return result;
        }
    }
}
