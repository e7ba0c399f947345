/*
 * Checks a rule package against an extracted BIM model for one project and returns a CheckRun that
 * holds one or more CheckResults per active rule. Run builds one EvaluationContext that every rule
 * shares. The context holds the model, the project, the package, the profile, the room target
 * hints and the resolved room legal inputs. Run also records run-level warnings and then sends
 * each rule through CheckRule. CheckRule passes a rule through a fixed chain of gates, then takes
 * one branch: room legal measures, existence or count roll-ups, per-element or per-room rows,
 * scoped ratios, or a single project value. Numeric and text comparison happens in Evaluate.
 * Whenever applicability, data quality or a boundary is uncertain, the final Verdict stays
 * Undetermined and the raw outcome is kept in ProvisionalVerdict.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Checkers
{
    /// <summary>
    /// Holds no state of its own. Everything a rule evaluation needs travels in the
    /// EvaluationContext built by Run, plus the resolver that is passed down.
    /// </summary>
    public static class CheckEngine
    {
        /// <summary>
        /// Evaluates every active rule and collects the results into one CheckRun. An exception in
        /// one rule becomes an Error result for that rule and does not stop the loop. The profile
        /// is optional; without it, ProfileVersion and ProfileName stay null and the name
        /// dictionary check gets null names.
        /// </summary>
        public static CheckRun Run(RulePackage pkg, ExtractModel model, ProjectContext project,
            IMeasureResolver resolver, MappingProfile profile = null)
        {
            // Room target hints are built once per run from the model and project. The room branch
            // of CheckRule looks them up later by the room key string.
            var ctx = new EvaluationContext { Model = model, Project = project, Package = pkg, Profile = profile, RoomTargetHints = RoomTargetSuggestion.Build(model, project) };
            var run = new CheckRun
            {
                PackageId = pkg.PackageId,
                SnapshotId = model.SnapshotId,
                BaseDate = project.BaseDate,
                DocumentId = model.Project.DocumentId,
                Phase = model.Project.Phase,
                ProfileVersion = profile?.Version,
                ProfileName = profile?.Name,
            };
            // Stores the package checksum on the run so the results can be matched to the exact
            // rule content that produced them.
            run.PackageContentHash = pkg.ComputeChecksum();
            // Room legal inputs and panel opening inputs are resolved against the current model
            // only when the project carries them. Each resolver can report one warning, and that
            // warning is added to the run.
            if (project.RoomLegalInputs != null)
            {
                ctx.RoomLegalInputs = project.RoomLegalInputs.Resolve(model, out var roomInputWarning);
                if (roomInputWarning != null) run.Warnings.Add(roomInputWarning);
                ctx.PanelOpeningInputs = project.RoomLegalInputs.ResolvePanelOpenings(model, out var panelWarning);
                if (panelWarning != null) run.Warnings.Add(panelWarning);
            }
            // Copies the model's room diagnostics into a new list on the run.
            run.RoomDiagnostics = model.RoomDiagnostics.ToList();

            // Preview rules are included here. An empty Domains set means every domain is checked;
            // otherwise only rules whose Domain is in the set are kept.
            var rules = pkg.RulesAt(project.BaseDate, preview: true)
                .Where(r => project.Domains.Count == 0 || project.Domains.Contains(r.Domain)).ToList();
            run.ActiveRules = rules.Count;
            // Preview rules still run, but each of their results later passes through AsPreview,
            // so this warning explains why their Pass or Fail is not final.
            var previewCount = rules.Count(r => r.Preview);
            if (previewCount > 0)
                run.Warnings.Add($"검수 전 규칙 {previewCount}개를 미리보기로 실행했습니다. " +
                                 "법규 검수를 거치지 않은 정의이며 확정 판정을 내지 않습니다.");
            // Rule ids with no valid version at the base date are reported. At most ten ids are
            // listed, with a suffix when there are more. The explanation depends on whether the
            // package includes version history.
            run.RulesNotCoveredAtBaseDate = pkg.RuleIdsNotCoveredAt(project.BaseDate, preview: true);
            if (run.RulesNotCoveredAtBaseDate.Count > 0)
                run.Warnings.Add($"기준일 {project.BaseDate:yyyy-MM-dd} 에 유효한 버전이 없어 검토에서 빠진 규칙 " +
                                 $"{run.RulesNotCoveredAtBaseDate.Count}건: " +
                                 string.Join(", ", run.RulesNotCoveredAtBaseDate.Take(10)) + (run.RulesNotCoveredAtBaseDate.Count > 10 ? " 외" : "") +
                                 (pkg.IncludesHistory == true ? " (버전 이력 패키지: 그 기준일에는 규칙이 없었음)"
                                   : " (현행 버전만 담은 패키지: 과거 기준일에는 버전 이력 패키지가 필요)"));
            // Rules whose versions overlap in validity are only warned about here. Inside the
            // loop, any rule id that appears more than once in the active list becomes a
            // definition error.
            var overlapping = pkg.OverlappingRuleIds();
            if (overlapping.Count > 0)
                run.Warnings.Add($"유효기간이 겹치는 버전이 있는 규칙 {overlapping.Count}건(정의 오류로 처리): " +
                                 string.Join(", ", overlapping.Take(10)));
            // The warning is raised only when the permit date is missing and at least one active
            // rule's precondition has a permit_applied_from or permit_applied_before key.
            if (!project.PermitAppliedOn.HasValue && rules.Any(r => r.Precondition?["permit_applied_from"] != null
                    || r.Precondition?["permit_applied_before"] != null))
                run.Warnings.Add("허가 신청일이 입력되지 않아 경과조치 조건이 있는 규칙은 적용 여부를 판단하지 못합니다(Unknown).");

            // CheckRule is a lazy iterator, so its body runs inside AddRange below. That is why an
            // exception thrown while a rule is being evaluated is still caught by this try block.
            foreach (var rule in rules)
            {
                try
                {
                    // Two copies of the same RuleId at the base date mean overlapping versions.
                    // Each copy gets a definition error instead of being evaluated, so neither
                    // version produces a verdict.
                    if (rules.Count(r => r.RuleId == rule.RuleId) > 1)
                    {
                        run.Results.Add(DefinitionError(rule, "기준일에 같은 규칙의 여러 버전이 겹침"));
                        continue;
                    }
                    // The profile's name dictionary is checked before each rule. If it has any
                    // errors, every rule in the run becomes a definition error carrying the joined
                    // messages.
                    var dictionaryTargetErrors = NameDictionary.Validate(profile?.Names);
                    if (dictionaryTargetErrors.Count > 0)
                    {
                        run.Results.Add(DefinitionError(rule, string.Join("; ", dictionaryTargetErrors)));
                        continue;
                    }
                    // Results from preview rules are rewritten by AsPreview. Results from reviewed
                    // rules are added unchanged.
                    run.Results.AddRange(rule.Preview ? CheckRule(rule, ctx, resolver).Select(AsPreview)
                        : CheckRule(rule, ctx, resolver));
                }
                catch (Exception ex)
                {
                    // This fallback result leaves Applicability and DataState at their defaults.
                    // It carries the CalculationError reason and the exception message.
                    run.Results.Add(new CheckResult
                    {
                        RuleId = rule.RuleId, RuleVersion = rule.Version,
                        ExecutionState = ExecutionState.Error,
                        Verdict = Verdict.Undetermined, ReasonCodes = { "CalculationError" },
                        Message = ex.Message
                    });
                }
            }
            // Finish time is recorded in local time.
            run.FinishedAt = DateTime.Now;
            return run;
        }

        /// <summary>
        /// Changes the given result in place and returns the same instance. For example, a Fail
        /// becomes Undetermined with ProvisionalVerdict Fail and a suffix on the message, while a
        /// Manual result keeps its verdict. Every result gets the preview reason code.
        /// </summary>
        static CheckResult AsPreview(CheckResult result)
        {
            result.Preview = true;
            // 검수 전 규칙으로는 확정 판정을 내지 않는다.
            // Pass/Fail만 참고 판정으로 옮기고 Undetermined로 둔다. 나머지 판정은 그대로 둔다.
            if (result.Verdict == Verdict.Fail || result.Verdict == Verdict.Pass)
            {
                result.ProvisionalVerdict = result.Verdict;
                result.Verdict = Verdict.Undetermined;
                result.Message += " (검수 전 규칙: 확정 판정 아님)";
            }
            // Adds the preview reason code only once, even if the result already carries it.
            if (!result.ReasonCodes.Contains(PreviewRules.ReasonCode))
                result.ReasonCodes.Add(PreviewRules.ReasonCode);
            return result;
        }

        /// <summary>
        /// A rule that cannot be evaluated as defined gets Unknown applicability, Missing data, an
        /// Undetermined verdict and an Error state. The RuleDefinitionError reason tells it apart
        /// from data gaps.
        /// </summary>
        static CheckResult DefinitionError(RuleDefinition rule, string message)
            => New(rule, Applicability.Unknown, DataState.Missing, Verdict.Undetermined,
                ExecutionState.Error, new List<string> { "RuleDefinitionError" }, message);

        /// <summary>
        /// Yields the results for one rule. Each gate that fails yields a single result and stops.
        /// Later branches may yield one result per room, per element, per scope or per ratio input.
        /// The gates run in this order: definition validity, applicability, manual items, extracted
        /// measures and categories, then scope readiness.
        /// </summary>
        static IEnumerable<CheckResult> CheckRule(RuleDefinition rule, EvaluationContext ctx, IMeasureResolver resolver)
        {
            // Finds the measure definition for the rule and validates the two together before def
            // is used anywhere else. All validation errors are joined with "; " into one
            // definition error.
            var def = ctx.Package.FindMeasure(rule.MeasureId);
            var ruleErrors = RuleValidator.Validate(rule, def);
            if (ruleErrors.Count > 0)
            {
                yield return DefinitionError(rule, string.Join("; ", ruleErrors));
                yield break;
            }
            // 전제조건이 연면적(gross_area*)을 참조할 때만 모델에서 프로젝트 조건값을 계산한다.
            var projectProbe = rule.Precondition is not null
                && rule.Precondition.Properties().Any(p => p.Name.StartsWith("gross_area", StringComparison.Ordinal))
                    ? ProjectConditionValues.ForEvaluation(ctx.Model, ctx.Project)
                    : ctx.Project;
            // Applicability is judged against projectProbe. That is the model-derived project
            // values when the precondition mentions gross area, and the plain project otherwise.
            var (app, reasons) = ApplicabilityEvaluator.Evaluate(rule, projectProbe);
            // A rule that does not apply yields one Skipped result and keeps the evaluator's
            // reasons.
            if (app == Applicability.NotApplies)
            {
                yield return New(rule, app, DataState.Complete, Verdict.Undetermined, ExecutionState.Skipped, reasons, "적용 대상 아님");
                yield break;
            }
            // Level D 규칙과 doc.* 측정은 수동 검토 항목으로 남긴다.
            if (rule.Level == "D" || (rule.MeasureId ?? "").StartsWith("doc.", StringComparison.Ordinal))
            {
                // Manual items are marked Completed with a Manual verdict and no measurement. No
                // resolver call is made for them.
                yield return New(rule, app, DataState.Complete, Verdict.Manual, ExecutionState.Completed, reasons, "수동 검토 항목");
                yield break;
            }
            // Scope and target category set on the rule override those of the measure definition.
            // The category falls back to an empty string when neither sets it.
            var scope = rule.Scope ?? def.Scope;
            var targetCat = rule.TargetCategory ?? def.TargetCategory ?? "";

            // 현재 스냅샷에 해당 측정값이 없으면 Pass/No Data가 아니라 재추출/매핑 필요로 끝낸다.
            if (ctx.Model.Project.ExtractedMeasures != null
                && !ctx.Model.Project.ExtractedMeasures.Contains(def.MeasureId))
            {
                // This check only runs when the snapshot recorded which measures it extracted. A
                // null ExtractedMeasures list skips the check.
                yield return New(rule, app, DataState.Missing, Verdict.Undetermined,
                    ExecutionState.Skipped, Add(reasons, "ScopeIncomplete"),
                    "현재 스냅샷에서 추출하지 않은 측정항목입니다. 재추출 필요: " + def.MeasureId);
                yield break;
            }
            // Empty and "Project" categories are not checked against the snapshot. Any other
            // category is normalized by MappedMeasureResolver before the lookup, so the rule's
            // spelling and the snapshot's spelling need not match exactly.
            if (targetCat is not "" and not "Project"
                && ctx.Model.Project.ExtractedCategories != null
                && !ctx.Model.Project.ExtractedCategories.Contains(MappedMeasureResolver.NormalizeCategory(targetCat)))
            {
                yield return New(rule, app, DataState.Missing, Verdict.Undetermined,
                    ExecutionState.Skipped, Add(reasons, "ScopeIncomplete"),
                    "현재 스냅샷에서 추출하지 않은 카테고리입니다. 전체 또는 해당 범위 재추출 필요: " + targetCat);
                yield break;
            }

            // scopeReady starts false. A Level C rule needs SpatialMeasureResolver support before
            // anything else is considered. After that, only the seven listed scope names can
            // become ready.
            var scopeReady = false;
            if (rule.Level != "C" || SpatialMeasureResolver.Supports(def, scope))
            {
                if (scope is "element" or "room" or "project" or "building" or "site" or "floor" or "unit")
                {
                    // 필수 관계를 선언했거나 완전성 범위가 Scope와 다른 규칙은 roll-up하지 않는다.
                    var required = rule.ExecPolicy?["required_relations"] as JArray;
                    // A rule is ready only when required_relations is absent or empty, and
                    // completeness is unset or equal to the scope. For example, scope "room" with
                    // completeness "building" stays not ready.
                    scopeReady = required is not { Count: > 0 }
                        && (rule.ExecPolicy?["completeness"] == null
                            || rule.ExecPolicy["completeness"].ToString() == scope);
                }
            }
            if (!scopeReady)
            {
                // Level C rules report MissingGeometry. Every other level reports MissingRelation.
                yield return New(rule, app, DataState.Missing, Verdict.Undetermined, ExecutionState.Skipped,
                    Add(reasons, rule.Level == "C" ? "MissingGeometry" : "MissingRelation"), "공간·범위 관계 계산 필요");
                yield break;
            }

            // existence marks the exists and not_exists operators. individually marks element or
            // room scope with any other operator and no distinct_count aggregation; in that case
            // each subject is judged on its own.
            var existence = rule.Operator is "exists" or "not_exists";
            var individually = (scope is "element" or "room") && rule.Operator is not "exists" and not "not_exists" && rule.Aggregation != "distinct_count";

            // Room legal measures take a separate path that decides, room by room, whether the
            // room is a target for the check. This path always ends here and never falls through
            // to the general subject handling.
            if (targetCat == "Rooms" && scope == "room" && RoomLegalInputConfiguration.Supports(rule.MeasureId ?? ""))
            {
                // A model with no rooms yields one Skipped NoRoom result instead of an empty set.
                if (ctx.Model.Rooms.Count == 0)
                {
                    yield return New(rule, app, DataState.Missing, Verdict.Undetermined, ExecutionState.Skipped,
                        Add(reasons, "NoRoom"), "검토할 Room 없음");
                    yield break;
                }
                foreach (var r in ctx.Model.Rooms)
                {
                    // The resolved input for this room is looked up by its key string. roomInput
                    // stays null when the room has no entry.
                    ctx.RoomLegalInputs.TryGetValue(r.Key.ToString(), out var roomInput);
                    // A confirmed saved designation that no longer resolves to an input means the
                    // room changed since it was confirmed. targetInputMissing then forces inTarget
                    // to null below.
                    var savedTarget = ctx.Project.RoomLegalInputs?.Rooms
                        .FirstOrDefault(x => x.RoomKey == r.Key.ToString());
                    var targetInputMissing = savedTarget != null && savedTarget.Confirmed && roomInput == null;
                    ctx.RoomTargetHints.TryGetValue(r.Key.ToString(), out var readHint);
                    var target = RoomTargetSuggestion.Resolve(r, roomInput, readHint);
                    // Picks which target source the requirement flag is read from: "daylight" for
                    // the daylight ratio measure and "ventilation" for everything else.
                    var targetSourceKey = rule.MeasureId == "room.legal_daylight_ratio" ? "daylight" : "ventilation";
                    // When the measure's own requirement flag is true and its source is not an
                    // automatic estimate, the habitable designation may be aligned to it below.
                    if ((rule.MeasureId == "room.legal_daylight_ratio" && target.IsDaylightRequired == true
                            || rule.MeasureId == "room.legal_ventilation_ratio" && target.IsVentilationRequired == true)
                        && !target.TargetSources[targetSourceKey].StartsWith("자동 추정"))
                    {
                        // migrated is true only when the source text equals the saved user
                        // designation. The habitable source label then says the designation came
                        // from the saved user input; otherwise it says the model named the room
                        // explicitly.
                        var migrated = target.TargetSources[targetSourceKey] == "저장된 사용자 지정";
                        // 채광·환기 대상이 명시되면 거실 대상 근거도 그 지정으로 맞춘다.
                        if (migrated || target.TargetSources["habitable"].StartsWith("자동 추정"))
                        {
                            target.IsHabitable = true;
                            target.TargetSources["habitable"] = migrated ? "저장된 사용자 검사 대상 지정" : "모델 명시 검사 대상";
                        }
                    }
                    // inTarget is three-valued. It is null when the saved input is gone or
                    // TargetSelector cannot decide, true when the room matches the filter, and
                    // false when it is excluded.
                    bool? inTarget =
                        targetInputMissing ? null
                        : TargetSelector.Matches(r, rule.TargetFilter, ctx.Profile, target);
                    // Maps the measure to its default target condition: ceiling height to
                    // habitable, daylight ratio to daylight, and anything else to ventilation.
                    var measureTarget = rule.MeasureId == "room.legal_ceiling_height" ? "habitable"
                        : rule.MeasureId == "room.legal_daylight_ratio" ? "daylight" : "ventilation";
                    // Filter properties other than the three known flags are dropped.
                    // targetConditions is null when the rule has no target filter.
                    var targetConditions = rule.TargetFilter?.Properties()
                        .Select(p => p.Name switch { "is_habitable" => "habitable", "is_daylight_required" => "daylight", "is_ventilation_required" => "ventilation", _ => null })
                        .Where(k => k != null).ToList();
                    // The basis text joins the distinct source labels of the filter's conditions,
                    // or of measureTarget when the filter names none. For example, if two
                    // conditions share the same source label, that label appears only once.
                    var targetBasis = targetInputMissing ? "모델 변경: 저장된 지정 재확인 필요"
                        : string.Join(" / ", (targetConditions is { Count: > 0 } ? targetConditions : new List<string> { measureTarget }).Select(k => target.TargetSources[k]).Distinct());
                    CheckResult roomResult;
                    // Three outcomes follow. A target room is evaluated normally. A room whose
                    // target status is unknown gets a reference calculation with Unknown
                    // applicability. Every other room gets a Skipped row.
                    if (inTarget == true)
                    {
                        roomResult = Evaluate(rule, ctx, resolver, app, reasons, r);
                        // If any part of the basis is an automatic estimate, a complete, non-error
                        // result is downgraded to Estimated. Its verdict moves into
                        // ProvisionalVerdict and becomes Undetermined.
                        if (targetBasis.Contains("자동 추정")
                            && roomResult.ExecutionState != ExecutionState.Error
                            && roomResult.DataState == DataState.Complete)
                        {
                            roomResult.ProvisionalVerdict = roomResult.Verdict;
                            roomResult.Verdict = Verdict.Undetermined;
                            roomResult.DataState = DataState.Estimated;
                            roomResult.ReasonCodes.Add("RoomUseEstimated");
                        }
                    }
                    else if (inTarget == null && !targetInputMissing)
                    {
                        // The measurement is still computed so the user sees a reference value.
                        // With Unknown applicability, the verdict cannot be final.
                        roomResult = Evaluate(rule, ctx, resolver, Applicability.Unknown, reasons, r);
                        if (roomResult.Verdict == Verdict.Pass || roomResult.Verdict == Verdict.Fail)
                            roomResult.ProvisionalVerdict = roomResult.Verdict;
                        roomResult.Verdict = Verdict.Undetermined;
                        if (!roomResult.ReasonCodes.Contains("ApplicabilityUnknown"))
                            roomResult.ReasonCodes.Add("ApplicabilityUnknown");
                        roomResult.Message = $"적용 여부 확인 · 참고 계산: {roomResult.Message} · {targetBasis}";
                    }
                    else roomResult = New(rule, inTarget == null ? app : Applicability.NotApplies,
                        inTarget == null ? DataState.Missing : DataState.Complete,
                        Verdict.Undetermined,
                        ExecutionState.Skipped, Add(reasons, inTarget == null ? "ApplicabilityUnknown" : "RoomTargetExcluded"),
                        inTarget == null ? $"판단 보류: {targetBasis}" : $"해당 없음: {targetBasis}");
                    // An exclusion based on estimates is relabelled as an estimated exclusion.
                    // This happens unless one of the checked conditions is explicitly false from a
                    // source that is not an automatic estimate. For example, habitable false from
                    // an estimate is relabelled, but habitable false from the model is not.
                    if (inTarget == false && targetBasis.Contains("자동 추정")
                        && !(targetConditions ?? new List<string> { measureTarget }).Any(k =>
                            (k switch { "habitable" => target.IsHabitable, "daylight" => target.IsDaylightRequired, _ => target.IsVentilationRequired }) == false
                            && !target.TargetSources[k].StartsWith("자동 추정")))
                    {
                        roomResult.Applicability = app;
                        roomResult.DataState = DataState.Estimated;
                        roomResult.ReasonCodes.Remove("RoomTargetExcluded");
                        roomResult.ReasonCodes.Add("RoomExclusionEstimated");
                        roomResult.Message = $"자동 제외(추정): {targetBasis}";
                    }
                    // Room rows are keyed by the room key. ElementIds is replaced with the host
                    // element id alone.
                    roomResult.SubjectKey = r.Key.ToString();
                    roomResult.RoomName = r.Name;
                    roomResult.LevelName = r.Level;
                    roomResult.ElementIds = new List<long> { r.Key.HostElementId };
                    (roomResult.Evidence ??= new JObject())["room_target_basis"] = targetBasis;
                    if (inTarget == true)
                        roomResult.Message += $" · 대상 근거: {targetBasis}";
                    yield return roomResult;
                }
                yield break;
            }

            // Every element in the target category is paired with a three-valued filter match.
            // When RoomLegalInputs holds an entry for the element's key, that entry is passed to
            // the selector as condition input.
            var subjects = ctx.Model.ByCategory(targetCat)
                .Select(e => (e, match: TargetSelector.Matches(e, rule.TargetFilter, ctx.Profile, ctx.RoomLegalInputs.TryGetValue(e.Key.ToString(), out var conditionInput) ? conditionInput : null))).ToList();
            // Individually judged rules with at least one true or unknown match continue per
            // subject and do not stop on unknown matches.
            var individuallyManualized = individually
                && subjects.Any(x => x.match == true || (individually && x.match == null));
            // Any other rule with an unknown match stops here with a single EmptyValue result and
            // evaluates nothing.
            if (subjects.Any(x => x.match == null) && !individuallyManualized)
            {
                yield return New(rule, app, DataState.Missing, Verdict.Undetermined, ExecutionState.Skipped,
                    Add(reasons, "EmptyValue"), "대상 필터에 필요한 속성 누락");
                yield break;
            }
            // Unknown matches are kept only for individually judged rules. Their rows get Unknown
            // applicability later.
            var matchedSubjects = subjects.Where(x => x.match == true || (individually && x.match == null)).Select(x => x.e).ToList();

            // 중복 요소 제거는 BIM 요소 identity(요소 키)만 쓴다.
            if ((rule.Operator is "exists" or "not_exists") || rule.Aggregation == "distinct_count")
            {
                // Existence rules need the element_exists calculator and distinct_count needs
                // element_count. Any other calculator yields NoMapping.
                if ((rule.Operator is "exists" or "not_exists" && def.CalculatorId != "element_exists")
                    || (rule.Aggregation == "distinct_count" && def.CalculatorId != "element_count"))
                {
                    yield return New(rule, app, DataState.Missing, Verdict.Undetermined, ExecutionState.Skipped,
                        Add(reasons, "NoMapping"), "승인된 존재·개수 계산기 필요");
                    yield break;
                }
                // Existence and count roll-ups must use a group scope. The only supported dedup
                // key is element_key.
                if (scope is "element" or "room"
                    || (rule.ExecPolicy?["distinct_by"] != null && rule.ExecPolicy["distinct_by"].ToString() != "element_key"))
                {
                    yield return DefinitionError(rule, "존재·개수 집계 범위 또는 중복 제거 기준 미지원");
                    yield break;
                }
                // All subjects of the category, not only matched ones, are grouped into scopes.
                // Filtering by match happens per scope below.
                var resolved = ScopeResolver.TryResolve(
                    ctx.Model, scope, subjects.Select(x => x.e), out var scopes, out var scopeReason);
                if (!resolved)
                {
                    yield return New(rule, app, DataState.Missing, Verdict.Undetermined, ExecutionState.Skipped, Add(reasons, "MissingRelation"), scopeReason); yield break;
                }
                foreach (var resolvedScope in scopes)
                {
                    // Each scope whose completeness for this category and domain is not Complete
                    // yields its own Skipped row. The loop then moves on to the next scope.
                    if (ctx.Model.Completeness.Get(resolvedScope.Key, targetCat, ctx.Model, rule.Domain) != CompletenessState.Complete)
                    {
                        var incomplete = New(rule, app, DataState.Missing, Verdict.Undetermined, ExecutionState.Skipped,
                            Add(reasons, "ScopeIncomplete"), $"대상 카테고리의 모델링 범위 확인 필요: {targetCat}");
                        incomplete.ScopeKey = resolvedScope.Key;
                        incomplete.SubjectKey = resolvedScope.Key;
                        yield return incomplete;
                        continue;
                    }
                    var elementsInScope = resolvedScope.Elements
                        .Where(e => matchedSubjects.Contains(e))
                        .ToList();
                    // The count is the number of distinct element key strings. For example, two
                    // entries sharing one key count as 1.
                    var keys = elementsInScope.Select(e => e.Key.ToString()).Distinct().ToList();
                    // Builds a measurement from the relation count, with Validated quality and
                    // unit "ea". Existence rules use it directly; distinct_count rules pass it to
                    // Evaluate.
                    var count = new BIMChecker.Core.Measures.Measurement
                    {
                        MeasureId = rule.MeasureId,
                        SubjectKey = resolvedScope.Key,
                        ScopeKey = resolvedScope.Key,
                        Value = keys.Count,
                        Unit = "ea",
                        Quality = MeasurementQuality.Validated,
                        Source = MeasurementSource.Relation,
                        CalculatorId = def.CalculatorId,
                        CalculatorVersion = "1.0",
                        SnapshotId = ctx.Model.SnapshotId,
                        SourceElementKeys = keys,
                    };
                    CheckResult evaluated;
                    if (existence)
                    {
                        // exists is satisfied by at least one key, and not_exists by zero keys.
                        // For example, exists with 0 keys is a Fail with RequiredElementAbsent
                        // when the rule applies, and Undetermined otherwise.
                        var existenceSatisfied = rule.Operator == "exists" ? keys.Count > 0 : keys.Count == 0;
                        evaluated = New(rule, app,
                            DataState.Complete,
                            app != Applicability.Applies ? Verdict.Undetermined : existenceSatisfied ? Verdict.Pass : Verdict.Fail,
                            ExecutionState.Completed, reasons,
                            $"{targetCat}: 필터에 맞는 요소 {keys.Count}개");
                        evaluated.Measurement = count; evaluated.Measured = keys.Count; evaluated.Unit = "ea";
                        if (!existenceSatisfied && rule.Operator == "exists") evaluated.ReasonCodes.Add("RequiredElementAbsent");
                    }
                    else evaluated = Evaluate(rule, ctx, resolver, app, reasons, null, count);
                    evaluated.ScopeKey = resolvedScope.Key;
                    evaluated.SubjectKey = resolvedScope.Key;
                    // Only positive host element ids are kept, without duplicates.
                    evaluated.ElementIds = elementsInScope.Select(e => e.Key.HostElementId).Where(x => x > 0).Distinct().ToList();
                    yield return evaluated;
                }
                yield break;
            }
            if (scope is "element" or "room")
            {
                // An empty match set yields one Skipped row. Its reason is NoRoom for the Rooms
                // category and ScopeIncomplete for any other.
                if (matchedSubjects.Count == 0)
                {
                    yield return New(rule, app, DataState.Missing, Verdict.Undetermined, ExecutionState.Skipped,
                        Add(reasons, targetCat == "Rooms" ? "NoRoom" : "ScopeIncomplete"), "필터에 맞는 대상 없음: " + targetCat);
                    yield break;
                }
                // 정책이 summary면 적용조건 값이 하나도 선언되지 않은 요소를 한 줄로 묶어 보고한다.
                var summarizeUndeclared = rule.ExecPolicy?["undeclared_rows"]?.ToString() == "summary";
                // Rows held back for the summary are collected here and reported as one row after
                // the loop.
                var undeclared = new List<CheckResult>();
                foreach (var subject in matchedSubjects)
                {
                    // Finds the subject's own tuple by reference to recover its match value. A
                    // null match evaluates with Unknown applicability and the ApplicabilityUnknown
                    // reason.
                    var matchUnknown = subjects.First(x => ReferenceEquals(x.e, subject)).match == null;
                    var subjectResult = Evaluate(rule, ctx, resolver,
                        matchUnknown ? Applicability.Unknown : app,
                        matchUnknown ? Add(reasons, "ApplicabilityUnknown") : reasons,
                        subject, null);
                    if (matchUnknown)
                        subjectResult.Message = "대상 속성 확인 · " + subjectResult.Message;
                    // Only rows with a known match can be summarized. Rows with an unknown filter
                    // match are always yielded individually.
                    if (summarizeUndeclared && !matchUnknown && NothingDeclared(subjectResult))
                    {
                        undeclared.Add(subjectResult);
                        continue;
                    }
                    yield return subjectResult;
                }
                if (undeclared.Count > 0)
                    yield return UndeclaredSummary(rule, targetCat, undeclared, reasons);
                yield break;
            }
            // Floor area ratio and coverage ratio use per-scope numerator and denominator inputs,
            // whenever the model carries such inputs for the measure.
            if ((def.MeasureId == "building.floor_area_ratio" || def.MeasureId == "building.coverage_ratio")
                && ctx.Model.RatioInputs.Any(i => i.MeasureId == def.MeasureId))
            {
                if (rule.TargetFilter is { HasValues: true })
                { yield return DefinitionError(rule, "범위 비율 측정에 요소 필터를 적용할 수 없음"); yield break; }
                // Only inputs whose ScopeKind equals the rule's scope are used.
                var inputs = ctx.Model.RatioInputs.Where(i => i.MeasureId == def.MeasureId && i.ScopeKind == scope).ToList();
                // Blank or repeated scope keys would make the per-scope results ambiguous. In
                // those cases, and when there are no inputs, one ScopeIncomplete row is yielded
                // instead.
                if (inputs.Count == 0 || inputs.Any(i => string.IsNullOrWhiteSpace(i.ScopeKey))
                    || inputs.GroupBy(i => i.ScopeKey).Any(g => g.Count() > 1))
                {
                    yield return New(rule, app, DataState.Missing, Verdict.Undetermined,
                        ExecutionState.Skipped, Add(reasons, "ScopeIncomplete"), "비율 범위 입력 누락 또는 중복");
                    yield break;
                }
                foreach (var input in inputs)
                {
                    // Each input becomes its own measurement. The numerator label depends on which
                    // ratio is computed; the denominator is always site area.
                    var m = ScopedRatio.Compute(def.MeasureId, input.ScopeKey, ctx.Model.SnapshotId,
                        input.Numerator, input.Denominator,
                        def.MeasureId == "building.coverage_ratio" ? "building_footprint_area" : "floor_area_ratio_eligible_area",
                        "site_area");
                    var scoped = Evaluate(rule, ctx, resolver, app, reasons, null, m);
                    scoped.ScopeKey = input.ScopeKey;
                    scoped.SubjectKey = input.ScopeKey;
                    yield return scoped;
                }
                yield break;
            }
            // Floor and unit scopes that did not use ratio inputs have no calculator, so they
            // yield NoMapping.
            if (scope == "floor" || scope == "unit")
            {
                yield return New(rule, app, DataState.Missing, Verdict.Undetermined, ExecutionState.Skipped,
                    Add(reasons, "NoMapping"), "층·세대별 수치 계산기 연결 필요");
                yield break;
            }
            // Only project-level rules reach this point, so any element filter counts as a
            // definition error.
            if (rule.TargetFilter is { HasValues: true })
            { yield return DefinitionError(rule, "프로젝트 측정에 요소 필터를 적용할 수 없음"); yield break; }
            // A single project-level evaluation with no subject; the resolver produces the
            // measurement.
            yield return Evaluate(rule, ctx, resolver, app, reasons, null);
        }

        // 측정값을 계산해 기준값과 비교해 CheckResult 생성
        static CheckResult Evaluate(RuleDefinition rule, EvaluationContext ctx,
            IMeasureResolver resolver, Applicability app, List<string> reasons,
            ElementInfo subject, BIMChecker.Core.Measures.Measurement supplied = null)
        {
            // Without element_conditions, the subject counts as matching, and the incoming
            // applicability and reasons are used unchanged.
            JObject conditionEvidence = null;
            bool? conditionMatch = true;
            var elementConditions = rule.Precondition?["element_conditions"];
            if (elementConditions != null)
            {
                // The result is three-valued. False makes the rule not apply to this subject. Null
                // makes applicability Unknown and adds a reason to a copy of the list.
                conditionMatch = ElementConditions.Evaluate(elementConditions, subject, ctx, out conditionEvidence);
                if (conditionMatch == false) app = Applicability.NotApplies;
                else if (conditionMatch == null)
                {
                    app = Applicability.Unknown;
                    reasons = Add(reasons, "ApplicabilityUnknown");
                }
            }
            // A supplied measurement, such as a relation count or a scoped ratio, takes priority
            // over the resolver.
            var measurement = supplied ?? resolver.Resolve(new MeasureRequest
            {
                MeasureId = rule.MeasureId, Subject = subject, Rule = rule
            }, ctx);
            // The result starts Undetermined. The verdict is only set at the end, after every
            // quality and unit check has passed.
            var res = New(rule, app, DataState.Complete, Verdict.Undetermined,
                ExecutionState.Completed, reasons, null);
            res.Measurement = measurement;
            // Without a subject, both keys are "project". A subject's scope key combines its
            // document id and link path with a slash.
            res.SubjectKey = subject?.Key.ToString() ?? "project";
            res.ScopeKey = subject == null ? "project" : subject.Key.DocumentId + "/" + subject.Key.LinkPath;
            if (conditionEvidence != null) res.Evidence = new JObject { ["element_conditions"] = conditionEvidence };
            if (subject is not null)
            {
                res.ElementIds.Add(subject.Key.HostElementId);
                res.LevelName = subject.Level;
                // Rooms are shown as number plus name, trimmed. Other elements use their display
                // text.
                res.RoomName = subject is RoomInfo ri ? $"{ri.Number} {ri.Name}".Trim() : subject.Display;
            }
            // The measurement is still attached, but the row is Skipped with a reason explaining
            // the element condition.
            if (conditionMatch == false)
            {
                res.ExecutionState = ExecutionState.Skipped;
                res.Message = "요소 적용조건에 해당하지 않음";
                res.ReasonCodes.Add("ElementConditionNotApplies");
                return res;
            }
            // 값이 없거나 단위를 알 수 없으면 "충족"으로 위장하지 않고 Undetermined.
            if (measurement.Quality == MeasurementQuality.Missing)
            {
                // The measurement's reasons are merged into the row without duplicates and listed
                // in the message. Hints about where to enter the value are appended when
                // available.
                res.DataState = DataState.Missing;
                res.ExecutionState = ExecutionState.Skipped;
                res.ReasonCodes.AddRange(measurement.Reasons.Where(x => !res.ReasonCodes.Contains(x)));
                res.Message = "값 없음: " + string.Join(", ", measurement.Reasons);
                var userInput = Measures.AdditionalMeasureInputs.InputParameter(rule.MeasureId);
                if (userInput != null)
                    res.Message += " · 입력: 모델 파라미터 " + userInput + " 또는 요소 치수·입력값의 사용자 확인값";
                // For daylight and ventilation ratios on a room, a note about the room's windows
                // is added. It uses the project's default openable percent, or 25 when none is
                // set.
                if (subject is RoomInfo missingRoom
                    && (rule.MeasureId == "room.legal_daylight_ratio" || rule.MeasureId == "room.legal_ventilation_ratio"))
                    res.Message += " · " + RoomLegalAutomatic.MissingWindowNote(
                        ctx.Model, missingRoom, rule.MeasureId, ctx.Project.RoomLegalInputs?.DefaultOpenablePercent ?? 25,
                        ctx.PanelOpeningInputs);
                return res;
            }
            // Measurement quality maps directly onto the row's DataState. Any quality other than
            // Estimated or Conflicting counts as Complete.
            res.DataState = measurement.Quality == MeasurementQuality.Estimated ? DataState.Estimated
                : measurement.Quality == MeasurementQuality.Conflicting ? DataState.Conflicting : DataState.Complete;
            foreach (var x in measurement.Reasons)
                if (!res.ReasonCodes.Contains(x)) res.ReasonCodes.Add(x);
            // No verdict is set here, so Verdict stays Undetermined, ProvisionalVerdict stays
            // unset, and only the partial sum is shown.
            if (measurement.Reasons.Contains("OpeningAreaPartial"))
            {
                // 확인된 부분 합계는 표시하되, 미확인 패널을 0으로 가정해 Pass/Fail을 확정하지 않는다.
                res.Measured = measurement.Value; res.Unit = measurement.Unit;
                res.DataState = DataState.Estimated;
                res.Message = "확인된 개방면적의 부분 합계 · 미확인 패널이 있어 전체 환기 판정 보류";
                return res;
            }
            // A reference value for ceiling height is shown with an Estimated state, and no
            // comparison is made.
            if (measurement.Reasons.Contains("CeilingHeightReferenceOnly"))
            {
                // 대체 참고값은 규칙의 평균높이와 같은 측정량이 아니다.
                res.Measured = measurement.Value; res.Unit = measurement.Unit;
                res.DataState = DataState.Estimated;
                res.Message = "천장 평균높이 미확인 · 표시값은 대체 참고값이며 기준 비교 보류";
                return res;
            }

            // 측정 품질과 품질 정책을 충족 판정에 반영한다. 기본 정책은 추정값도 검토로 올리고,
            // allow_estimated만 명시적으로 통과시킨다. 값 충돌과 동명 파라미터는 항상 검토로 올린다.
            var quality = rule.ExecPolicy?["quality"]?.ToString() ?? rule.ExecPolicy?["quality_policy"]?.ToString() ?? ctx.Package.FindMeasure(rule.MeasureId).QualityPolicy;
            // 비교 연산자의 추정값은 아래에서 참고 비교만 하고 확정 판정은 보류한다.
            bool estimatedFailOk = measurement.Quality == MeasurementQuality.Estimated &&
                new[] { ">=", "<=", ">", "<", "==", "!=", "range" }.Contains(rule.Operator);
            // Any estimated value outside allow_estimated is tagged EstimatedValue once. This
            // holds even when the comparison below still runs.
            if (measurement.Quality == MeasurementQuality.Estimated && quality != "allow_estimated" && !res.ReasonCodes.Contains("EstimatedValue"))
                res.ReasonCodes.Add("EstimatedValue");
            // Conflicting values and ambiguous parameters always stop here. An estimated value
            // stops here only for non-comparison operators without allow_estimated. Estimated
            // values with comparison operators continue, but their Estimated state keeps the
            // verdict provisional.
            if (measurement.Quality == MeasurementQuality.Conflicting || measurement.Reasons.Contains("AmbiguousParameter")
                || (measurement.Quality == MeasurementQuality.Estimated && quality != "allow_estimated" && !estimatedFailOk))
            {
                // The AmbiguousParameter reason was already merged above, so only the message is
                // set.
                if (measurement.Reasons.Contains("AmbiguousParameter"))
                {
                    res.Message = "같은 조회 범위에 동명 파라미터가 여러 개 있습니다. GUID 또는 내장 파라미터 ID로 매핑을 확정해 주세요.";
                    return res;
                }
                // Adds ValueConflict or EstimatedValue at most once.
                if (!res.ReasonCodes.Contains(measurement.Quality == MeasurementQuality.Conflicting ? "ValueConflict" : "EstimatedValue"))
                    res.ReasonCodes.Add(measurement.Quality == MeasurementQuality.Conflicting ? "ValueConflict" : "EstimatedValue");
                res.Message = "측정 품질 확인 필요: " + measurement.Quality;
                return res;
            }

            bool pass;
            // grade_compatible: 실제 등급(TextValue)이 요구 등급(ThresholdText)에 호환되는지
            // 버전으로 관리되는 검수 호환표로 판정한다. 번호 비교·편의 규칙을 쓰지 않는다.
            bool estimatedBoundary = false;
            // Needs exactly one grade table with the rule's id. A null decision means no table,
            // duplicate tables, or no reviewed entry for this actual and required pair.
            if (rule.Operator == "grade_compatible")
            {
                var gradeTableId = rule.ExecPolicy?["grade_table"]?.ToString();
                var tables = ctx.Package.GradeTables?.Where(t => t != null && t.Id == gradeTableId).ToList();
                var decision = tables?.Count == 1 ? tables[0].Compare(rule.MeasureId, measurement.TextValue, rule.ThresholdText, ctx.Project.BaseDate) : null;
                if (decision == null)
                {
                    res.DataState = DataState.Missing;
                    res.ReasonCodes.Add("NoMapping");
                    // When a single table exists, its own validation errors for the measure and
                    // base date are reported. If it has none, the message says the pair is
                    // missing.
                    var tableError = tables?.Count == 1 ? tables[0].ValidateFor(rule.MeasureId, ctx.Project.BaseDate) : new List<string> { "호환표 누락 또는 ID 중복" };
                    if (tableError.Count == 0) tableError.Add("해당 실제·요구 등급 쌍의 검수 결과 없음");
                    res.Message = "성능등급 확인 필요: " + string.Join("; ", tableError);
                    return res;
                }
                // The measurement is deep-copied through a JSON round trip before grade evidence
                // is written into it. That way the object returned by the resolver is not changed.
                pass = decision.Value;
                res.Measurement = JsonConvert.DeserializeObject<BIMChecker.Core.Measures.Measurement>(JsonConvert.SerializeObject(measurement));
                (res.Measurement.Evidence ??= new JObject())["grade_comparison"] = new JObject { { "table_id", gradeTableId }, { "version", tables[0].Version }, { "source", tables[0].Source }, { "reviewed_by", tables[0].ReviewedBy }, { "reviewed_at", tables[0].ReviewedAt }, { "effective_from", tables[0].EffectiveFrom }, { "effective_to", tables[0].EffectiveTo }, { "pair_evidence", tables[0].Decisions.Single(d => d.Actual == measurement.TextValue && d.Required == rule.ThresholdText).Evidence }, { "actual", measurement.TextValue }, { "required", rule.ThresholdText }, { "compatible", pass } };
                // The grade message names the table id and version, the actual grade and the
                // required grade.
                res.Message = $"성능등급 호환표 {gradeTableId} v{tables[0].Version}: {measurement.TextValue} / 요구 {rule.ThresholdText}";
            }
            else if (rule.Operator == "contains")
            {
                // 텍스트 충족: 실제값이 요구값(파이프 구분 토큰, 대소문자 무시) 중 하나를 포함하면 충족.
                if (measurement.TextValue == null)
                {
                    res.DataState = DataState.Missing; res.ReasonCodes.Add("UnitMismatch");
                    res.Message = "텍스트 측정값 필요"; return res;
                }
                // Each token between '|' is trimmed and searched for case-insensitively. For
                // example, threshold "A|B" passes for the text value "type b".
                pass = rule.ThresholdText.Split('|').Any(w =>
                    measurement.TextValue.IndexOf(w.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
                res.Message = $"'{measurement.TextValue}' contains '{rule.ThresholdText}'";
            }
            else
            {
                // The threshold is converted into the measurement's unit. A missing value, a
                // failed conversion or a non-finite value ends as UnitMismatch.
                if (measurement.Value == null
                    || !UnitConverter.TryConvert(rule.Threshold.Value, rule.Unit, measurement.Unit, out var threshold)
                    || !UnitConverter.IsFinite(measurement.Value.Value))
                {
                    res.DataState = DataState.Missing;
                    res.ReasonCodes.Add("UnitMismatch");
                    res.Message = $"단위/값 불일치: 규칙 {rule.Unit}, 측정 {measurement.Unit}";
                    return res;
                }
                // The upper bound is converted the same way. On failure the row returns as Missing
                // with UnitMismatch and no message.
                double? thresholdMax = null;
                if (rule.ThresholdMax != null)
                {
                    if (!UnitConverter.TryConvert(rule.ThresholdMax.Value, rule.Unit, measurement.Unit, out var converted))
                    { res.DataState = DataState.Missing; res.ReasonCodes.Add("UnitMismatch"); return res; }
                    thresholdMax = converted;
                }
                // The unit's default tolerance can be replaced by "tolerance", given in
                // measurement units, or by "tolerance_mm", converted from millimetres.
                // tolerance_mm is checked last, so it wins when both are set.
                var tolerance = UnitConverter.DefaultTolerance(measurement.Unit);
                if (rule.ExecPolicy?["tolerance"] != null) tolerance = rule.ExecPolicy["tolerance"].Value<double>();
                if (rule.ExecPolicy?["tolerance_mm"] != null && !UnitConverter.TryConvert(rule.ExecPolicy["tolerance_mm"].Value<double>(), "mm", measurement.Unit, out tolerance))
                    return DefinitionError(rule, "tolerance_mm는 길이 측정만 지원");
                // Missing bounds fall back to the exact value, so a plain measurement is treated
                // as a zero-width interval.
                var exact = measurement.Value.Value;
                var lower = measurement.LowerBound ?? exact;
                var upper = measurement.UpperBound ?? exact;
                var hasInterval = measurement.LowerBound != null || measurement.UpperBound != null;
                // An interval is valid only when both bounds are present and finite and lower ≤
                // exact ≤ upper. Otherwise the row is Missing with InvalidMeasurementInterval.
                if (hasInterval
                    && (measurement.LowerBound == null || measurement.UpperBound == null
                        || !UnitConverter.IsFinite(lower) || !UnitConverter.IsFinite(upper)
                        || lower > exact || upper < exact || lower > upper))
                {
                    res.DataState = DataState.Missing;
                    res.ReasonCodes.Add("InvalidMeasurementInterval");
                    res.Message = "측정 구간 오류: 같은 단위의 유한한 하한 ≤ 측정값 ≤ 상한이 필요합니다.";
                    return res;
                }
                res.Measured = exact;
                res.Threshold = threshold;
                res.Unit = measurement.Unit;
                // The operator is checked only after Measured, Threshold and Unit are set. Those
                // fields are on res, but the definition error returned here is a new result.
                if (!new[] { ">=", "<=", ">", "<", "==", "!=", "range" }.Contains(rule.Operator))
                    return DefinitionError(rule, "연산자 미지원");
                // Operators compare the exact value, not the interval. For example, range with
                // threshold 2 and max 5, min_inclusive false: 2 fails, 5 passes. Range without
                // ThresholdMax is always false.
                pass = rule.Operator switch
                {
                    ">=" => exact >= threshold, "<=" => exact <= threshold, ">" => exact > threshold,
                    "<" => exact < threshold, "==" => exact == threshold, "!=" => exact != threshold,
                    // 범위 판정: 최소 포함/초과(min_inclusive)와 최대 포함/미만(max_inclusive)을
                    // 조문별로 구분한다. 둘 다 지정하지 않으면 포함이다.
                    "range" =>
                        (rule.ExecPolicy?["min_inclusive"]?.Value<bool>() != false ? exact >= threshold : exact > threshold)
                        && (rule.ExecPolicy?["max_inclusive"]?.Value<bool>() != false
                            ? thresholdMax.HasValue && exact <= thresholdMax.Value : thresholdMax.HasValue && exact < thresholdMax.Value),
                    _ => false
                };
                // A boundary case needs a positive tolerance or a non-zero interval width, and the
                // interval must touch threshold ± tolerance or max ± tolerance. For example,
                // threshold 2.4, tolerance 0.01 and exact 2.405 is a boundary case.
                estimatedBoundary = (tolerance > 0 || lower < upper)
                    && ((lower <= threshold + tolerance && upper >= threshold - tolerance)
                        || (thresholdMax.HasValue && lower <= thresholdMax.Value + tolerance && upper >= thresholdMax.Value - tolerance));
                if (estimatedBoundary)
                {
                    res.DataState = DataState.Estimated;
                    res.ReasonCodes.Add("BoundaryUncertain");
                }
                // The message shows measured value, operator, threshold and any max, formatted
                // with Fmt. The interval bounds are written in full G17 precision.
                res.Message = $"{Fmt(exact)} {measurement.Unit} {rule.Operator} {Fmt(threshold)}{(thresholdMax.HasValue ? "~" + Fmt(thresholdMax.Value) : "")}";
                if (hasInterval)
                    res.Message += $" (측정 구간 [{lower.ToString("G17", CultureInfo.InvariantCulture)}, {upper.ToString("G17", CultureInfo.InvariantCulture)}] {measurement.Unit})";
            }
            // A verdict is final only when the rule applies, data is Complete and no boundary was
            // found. Otherwise Pass or Fail goes to ProvisionalVerdict and Verdict stays
            // Undetermined.
            var determinate = app == Applicability.Applies && res.DataState == DataState.Complete && !estimatedBoundary;
            res.Verdict = determinate ? (pass ? Verdict.Pass : Verdict.Fail) : Verdict.Undetermined;
            res.ProvisionalVerdict = determinate ? (Verdict?)null : (pass ? Verdict.Pass : Verdict.Fail);
            res.Message += determinate ? (pass ? " → 만족" : " → 미달") : (pass ? " → 참고 충족 (확정 판정 보류)" : " → 참고 미달 (확정 판정 보류)");
            return res;
        }

        /// <summary>적용 여부를 모르는 결과에서 프로젝트 외 요소 적용조건 값이 하나도 선언되지 않았는지 본다.</summary>
        static bool NothingDeclared(CheckResult result)
        {
            // Only rows with Unknown applicability and recorded element-condition measurements can
            // be treated as undeclared.
            if (result.Applicability != Applicability.Unknown) return false;
            var conditions = result.Evidence?["element_conditions"]?["measurements"] as JArray;
            if (conditions is not { Count: > 0 }) return false;
            // Measures whose id starts with "project." are ignored. Every remaining one must have
            // reason EmptyValue, or a null value with quality equal to 2.
            var relevant = conditions.Where(s => ((string)s["measure_id"])?.StartsWith("project.", StringComparison.Ordinal) != true).ToList();
            return relevant.Count > 0
                && relevant.All(s => (string)s["reason"] == "EmptyValue" || (s["value"]?.Type ?? JTokenType.Null) == JTokenType.Null && (int?)s["quality"] == 2);
        }

        static CheckResult UndeclaredSummary(RuleDefinition rule, string category, List<CheckResult> rows,
            List<string> reasons)
        {
            // The designation named in the summary is the first measure in the condition tree.
            // Non-project measures come before project ones, and the ordering keeps tree order
            // within each group.
            var designation = ((JContainer)rule.Precondition["element_conditions"]).DescendantsAndSelf().OfType<JObject>()
                .Where(j => j["measure"] != null).Select(j => (string)j["measure"])
                .OrderBy(id => id.StartsWith("project.", StringComparison.Ordinal) ? 1 : 0).First();
            // The summary replaces the held-back rows with one Skipped row, telling the user how
            // many elements need a designation.
            var summary = New(rule, Applicability.Unknown, DataState.Missing, Verdict.Undetermined,
                ExecutionState.Skipped, Add(Add(reasons, "ApplicabilityUnknown"), "TargetDesignationRequired"),
                $"대상 지정 필요: {category} {rows.Count}개에 적용 조건이 지정되지 않았습니다. 요소 치수·입력값에서 '{ConditionInputs.Label(designation)}' 여부를 지정하세요.");
            // The summary gets a synthetic subject key per category and takes its scope from the
            // first held-back row.
            summary.SubjectKey = "undeclared:" + category;
            summary.ScopeKey = rows[0].ScopeKey;
            summary.ElementIds = rows.SelectMany(r => r.ElementIds).Where(id => id > 0).Distinct().ToList();
            // Evidence keeps the count, the designation measure, every summarized subject key and
            // a copy of the rule's conditions, so the collapsed rows can still be traced.
            summary.Evidence = new JObject
            {
                ["undeclared_count"] = rows.Count,
                ["designation_measure"] = designation,
                ["subject_keys"] = new JArray(rows.Select(r => r.SubjectKey)),
                ["conditions"] = rule.Precondition["element_conditions"].DeepClone()
            };
            return summary;
        }

        /// <summary>
        /// Formats with invariant culture. Magnitudes ≥ 100 get thousands separators with no
        /// decimals, for example 1234.4 → "1,234". Non-zero values below 0.1 keep up to six
        /// decimals, values below 1 keep three, and others keep two, for example 2.456 → "2.46" and
        /// 0 → "0".
        /// </summary>
        static string Fmt(double v) => v.ToString(Math.Abs(v) >= 100 ? "N0" : Math.Abs(v) < 0.1 && v != 0 ? "0.######" : Math.Abs(v) < 1 ? "0.###" : "0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Returns a new list, so the shared reasons list passed between steps is never changed. A
        /// code already present is not added twice.
        /// </summary>
        static List<string> Add(List<string> reasons, string r) { var n = new List<string>(reasons); if (!n.Contains(r)) n.Add(r); return n; }
        /// <summary>
        /// Copies the reason codes into a new list. Any code containing ':' is wrapped as
        /// "ApplicabilityUnknown(...)", for example "x:y" becomes "ApplicabilityUnknown(x:y)".
        /// Subject and scope keys default to "project".
        /// </summary>
        static CheckResult New(RuleDefinition rule, Applicability a, DataState d, Verdict v, ExecutionState e,
            List<string> reasons, string msg) => new CheckResult
        {
            RuleId = rule.RuleId, RuleVersion = rule.Version,
            Applicability = a, DataState = d, Verdict = v, ExecutionState = e,
            ReasonCodes = new List<string>(reasons.Select(x => x.Contains(':') ? $"ApplicabilityUnknown({x})" : x)), Message = msg,
            SubjectKey = "project", ScopeKey = "project"
        };
    }
}
