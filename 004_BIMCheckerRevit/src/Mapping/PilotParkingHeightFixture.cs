/*
 * Runs a test-only live check of the RULE-0324 parking clear-height definition inside an isolated
 * fixture document. It loads the stored draft rule and its measures from JSON files in a per-user
 * folder and marks them verified in memory only. It then opens a review-copy model, copies its
 * first two parking instances into the fixture, binds and fills parameters, and extracts the
 * model. The check engine runs four times with different project contexts, and each result row is
 * compared with the expected applicability, verdict and measured height. All fixture edits sit in
 * one transaction group that the outer finally rolls back, and the source is closed without
 * saving.
 */
using Autodesk.Revit.DB;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Mapping;

/// <summary>
/// Live copy of two parking spaces from a review-copy model into an isolated fixture.
/// The source copy is closed without saving and all fixture changes are rolled back;
/// the rule definitions are marked verified only in memory.
/// </summary>
internal static class PilotParkingHeightFixture
{
    /// <summary>
    /// Per-user local application-data folder holding the source pointer file, the base definitions
    /// file and any overlay files.
    /// </summary>
    private static string FixtureFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GarneviaRevitPilot", "law-fixtures");

    /// <summary>
    /// Returns a JSON report. Missing input files or a source with fewer than two parking spaces
    /// yield a not_available object instead of an exception. Guard failures and mismatched cases
    /// throw. The folder argument receives the shared-parameter file and the report.
    /// </summary>
    public static JObject Run(Document doc, string phaseName, string folder)
    {
        // Refuses any document whose title lacks the fixture prefix, because the run inserts
        // elements and writes parameter values into doc.
        if (!doc.Title.StartsWith("basic_sample2_fixture"))
            throw new InvalidOperationException("Isolated fixture required");
        var sourcePointer = Path.Combine(FixtureFolder, "held-parking-source.txt");
        var definitions = Path.Combine(FixtureFolder, "held14-definitions.json");
        if (!File.Exists(sourcePointer) || !File.Exists(definitions))
            return new JObject { ["test_only"] = true,
                ["not_available"] = "parking source or definitions were not supplied" };
        // The pointer file holds the source model path. Whitespace and a leading byte-order mark
        // are stripped so a file saved with a BOM still resolves.
        var sourcePath = File.ReadAllText(sourcePointer).Trim().TrimStart('\uFEFF');
        // Forward slashes are normalized to backslashes before the check, so either path style
        // must still fall under the review-copy models folder.
        if (!File.Exists(sourcePath) ||
            !sourcePath.Replace('/', '\\').Contains(@"\artifacts\model-validation\models\"))
            throw new InvalidOperationException("Only a review copy may be the parking source");
        var package = new RulePackage { PackageId = "TEST-ONLY-rule0324",
            Note = "시험 전용: draft 정의를 메모리에서만 verified로 실행" };
        // The base definitions are read first, then overlays in ordinal filename order. A later
        // file's RULE-0324 therefore replaces an earlier one. For measures, the first file to
        // define a MeasureId wins, because later duplicates are skipped.
        var files = new[] { definitions }.Concat(
            Directory.GetFiles(FixtureFolder, "held-overlay-*.json").OrderBy(f => f, StringComparer.Ordinal));
        foreach (var file in files)
        {
            // Every file must contain both a rules and a measures array, since both keys are
            // dereferenced unconditionally.
            var overlay = JObject.Parse(File.ReadAllText(file).TrimStart('\uFEFF'));
            // Clearing before each add keeps at most one rule in the package. If one file has
            // several RULE-0324 entries, only the last survives.
            foreach (var rule in overlay["rules"]!.ToObject<List<RuleDefinition>>()!
                .Where(r => r.RuleId == "RULE-0324"))
            {
                package.Rules.Clear();
                package.Rules.Add(rule);
            }
            foreach (var measure in overlay["measures"]!.ToObject<List<MeasureDefinition>>()!)
                if (package.FindMeasure(measure.MeasureId) == null) package.Measures.Add(measure);
        }
        // The surviving definition must still be draft. Its status is changed only on these
        // in-memory objects, and the original version is kept for the report.
        if (package.Rules.Count != 1 || package.Rules[0].Status != "draft")
            throw new InvalidOperationException("Expected one stored draft definition of RULE-0324");
        var draftVersion = package.Rules[0].Version;
        package.Rules[0].Status = "verified";
        // Every loaded measure, including those from overlays, is marked verified along with the
        // rule.
        foreach (var measure in package.Measures) measure.Status = "verified";

        // The group spans both transactions, so the outer finally can undo the copied elements and
        // the parameter values together.
        using var group = new TransactionGroup(doc, "TEST ONLY parking height rule");
        try
        {
            group.Start();
            Document? source = null;
            try
            {
                source = doc.Application.OpenDocumentFile(sourcePath);
                // Parking instances are sorted by element id so the same two spaces are copied on
                // every run.
                var parking = new FilteredElementCollector(source)
                    .OfCategory(BuiltInCategory.OST_Parking).WhereElementIsNotElementType()
                    .OfType<FamilyInstance>().OrderBy(i => i.Id.Value).ToList();
                if (parking.Count < 2)
                    return new JObject { ["test_only"] = true,
                        ["not_available"] = "the source has fewer than two parking spaces" };
                // The type name is taken from the first source instance only and is used just for
                // the report.
                var typeName = $"{parking[0].Symbol.FamilyName} : {parking[0].Symbol.Name}";
                // Single throws if no phase, or more than one phase, has the given name.
                var reviewPhase = doc.Phases.Cast<Phase>().Single(p => p.Name == phaseName);
                List<FamilyInstance> inserted;
                using (var tx = new Transaction(doc, "TEST ONLY copy parking spaces"))
                {
                    tx.Start();
                    using var options = new CopyPasteOptions();
                    // When a copied type name already exists in the fixture, the fixture's type is
                    // reused instead of a duplicate being created.
                    options.SetDuplicateTypeNamesHandler(new UseDestinationTypes());
                    var copied = ElementTransformUtils.CopyElements(source,
                        parking.Take(2).Select(i => i.Id).ToList(), doc,
                        Transform.Identity, options);
                    doc.Regenerate();
                    // The returned ids are resolved in the fixture and filtered to parking family
                    // instances. The count check after commit requires exactly two.
                    inserted = copied.Select(doc.GetElement).OfType<FamilyInstance>()
                        .Where(i => i.Category?.BuiltInCategory == BuiltInCategory.OST_Parking).ToList();
                    // Copied instances are moved to the review phase where phases are editable, so
                    // extraction for phaseName can see them. The subject lookup's error message
                    // reports the created phase if this does not work.
                    foreach (var element in inserted)
                        if (element.CreatedPhaseId != reviewPhase.Id && element.ArePhasesModifiable())
                            element.CreatedPhaseId = reviewPhase.Id;
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Parking copy commit failed");
                }
                if (inserted.Count != 2)
                    throw new InvalidOperationException($"Expected two copied parking spaces, got {inserted.Count}");
                // The source is closed without saving as soon as copying is done. Nulling it stops
                // the inner finally from closing it a second time.
                source.Close(false);
                source = null;

                // Binds the attached_parking parameter set using a shared-parameter file path
                // under folder. Any conflict aborts the run before values are written.
                var parameterReport = LawParameterBinder.Bind(doc, new[] { "attached_parking" },
                    Path.Combine(folder, "TEST-ONLY-rule0324-SharedParameters.txt"));
                if (parameterReport.Conflicts.Count > 0)
                    throw new InvalidOperationException("Parameter binding conflict: " +
                        parameterReport.Summary());
                var first = inserted[0];
                var second = inserted[1];
                using (var tx = new Transaction(doc, "TEST ONLY parking declarations"))
                {
                    tx.Start();
                    // Both spaces get identical declarations except clear height. Heights are
                    // converted from meters to internal feet, for example 2.0 m becomes about
                    // 6.5617 ft. Single throws if a parameter is missing or appears twice.
                    foreach (var (space, height) in new[] { (first, 2.0), (second, 2.3) })
                    {
                        space.GetParameters("BIMChecker_IsAttachedParking").Single().Set(1);
                        space.GetParameters("BIMChecker_IsParkingStall").Single().Set(1);
                        space.GetParameters("BIMChecker_IsSelfPropelledParking").Single().Set(1);
                        space.GetParameters("BIMChecker_AttachedParkingExemptionRecognized").Single().Set(0);
                        space.GetParameters("BIMChecker_ParkingFacilityTotalSpaces").Single().Set(20);
                        space.GetParameters("BIMChecker_ParkingClearHeight")
                            .Single().Set(UnitUtils.ConvertToInternalUnits(height, UnitTypeId.Meters));
                    }
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Parking declaration commit failed");
                }

                // Extraction reads the fixture after both commits while the group is still open.
                var model = RevitExtractor.Extract(doc, phaseName, null);
                // Each copied instance is matched to its extracted parking subject by element id,
                // keeping insertion order so subjects[0] pairs with first.
                var subjects = inserted.Select(i =>
                    model.Parking.SingleOrDefault(p => p.Key.ElementId == i.Id.Value) ??
                    throw new InvalidOperationException(
                        $"Copied parking space {i.Id.Value} was not extracted: created phase " +
                        $"{(doc.GetElement(i.CreatedPhaseId) as Phase)?.Name}, review phase {phaseName}, " +
                        $"extracted {model.Parking.Count}")).ToList();
                // The permit date starts equal to the base date, which comes from the rule's
                // EffectiveFrom or a fallback.
                var baseDate = package.Rules[0].EffectiveFrom ?? new DateTime(2026, 9, 21);
                var project = new ProjectContext
                {
                    BaseDate = baseDate,
                    PermitAppliedOn = baseDate,
                    PhaseName = phaseName, Domains = new List<string>(), Note = "TEST ONLY"
                };
                var cases = new JArray();
                // Each call passes a JSON round-tripped copy of the context, so the engine never
                // receives the object the stages keep editing. Any Error row aborts the run.
                CheckRun Run(ProjectContext p)
                {
                    var result = CheckEngine.Run(package, model, ProjectContext.FromJson(p.ToJson()),
                        new MappedMeasureResolver(null), null);
                    if (result.Results.Any(r => r.ExecutionState == ExecutionState.Error))
                        throw new InvalidOperationException("Execution error: " + string.Join("; ",
                            result.Results.Where(r => r.ExecutionState == ExecutionState.Error)
                                .Select(r => r.Message)));
                    return result;
                }

                // Finds the single RULE-0324 row covering the element. A null expectation skips
                // the applicability, provisional or measured comparison. Measured values match
                // within 1e-6. The case is appended before throwing so the failure message carries
                // it.
                void Verify(CheckRun run, string stage, Autodesk.Revit.DB.Element element,
                    Applicability? applicability, Verdict verdict, Verdict? provisional, double? measured)
                {
                    var row = run.Results.SingleOrDefault(r => r.RuleId == "RULE-0324" &&
                        r.ElementIds.Contains(element.Id.Value)) ?? throw new InvalidOperationException(
                        $"{stage}: no RULE-0324 row for {element.Id.Value}; rows: " +
                        string.Join(" | ", run.Results.Select(r => $"{r.RuleId} {r.Message}")));
                    bool pass = (applicability == null || row.Applicability == applicability) &&
                        row.Verdict == verdict &&
                        (provisional == null || row.ProvisionalVerdict == provisional) &&
                        (measured == null || (row.Measurement?.Value is { } m && Math.Abs(m - measured.Value) < 1e-6));
                    cases.Add(new JObject { ["stage"] = stage, ["rule_id"] = "RULE-0324",
                        ["element_id"] = element.Id.Value,
                        ["expected_applicability"] = applicability?.ToString(),
                        ["expected_verdict"] = verdict.ToString(),
                        ["expected_provisional"] = provisional?.ToString(),
                        ["expected_measured"] = measured,
                        ["actual_applicability"] = row.Applicability.ToString(),
                        ["actual_verdict"] = row.Verdict.ToString(),
                        ["actual_provisional"] = row.ProvisionalVerdict?.ToString(),
                        ["actual_measured"] = row.Measurement?.Value,
                        ["measurement_source"] = row.Measurement?.Source.ToString(),
                        ["reasons"] = JArray.FromObject(row.ReasonCodes),
                        ["message"] = row.Message, ["pass"] = pass });
                    if (!pass) throw new InvalidOperationException("Parking height live case differs: " +
                        cases.Last!.ToString(Formatting.None));
                }

                // Appends a confirmed input to the given context, keyed by the subject's key and
                // fingerprinted with the subject and the extracted phase.
                void Dimension(ProjectContext p, int index, string measureId, double value, string unit)
                    => p.DimensionInputs.Add(new DimensionInput
                    {
                        SubjectKey = subjects[index].Key.ToString(), MeasureId = measureId,
                        Value = value, Unit = unit, Reviewer = "TEST ONLY Pilot",
                        Evidence = "시험 전용 확인값", SavedAtUtc = DateTime.UtcNow,
                        Fingerprint = DimensionValues.Fingerprint(subjects[index], model.Project.Phase)
                    });

                // Stage one has parameter declarations only and no confirmed inputs, so both rows
                // are expected to be Undetermined.
                var run1 = Run(project);
                Verify(run1, "parameters only", first, null, Verdict.Undetermined, null, null);
                Verify(run1, "parameters only", second, null, Verdict.Undetermined, null, null);
                // Stage two adds confirmed inputs to project itself, so later stages cloned from
                // it inherit them. A height of 2.0 m is expected to fail and 2.3 m to pass.
                for (var index = 0; index < 2; index++)
                {
                    Dimension(project, index, "parking.facility_total_spaces", 20, "ea");
                    Dimension(project, index, "parking.clear_height", index == 0 ? 2.0 : 2.3, "m");
                }
                var run2 = Run(project);
                Verify(run2, "confirmed values", first, Applicability.Applies, Verdict.Fail,
                    null, 2.0);
                Verify(run2, "confirmed values", second, Applicability.Applies, Verdict.Pass,
                    null, 2.3);

                // Stage three clones the context and swaps the confirmed total of 20 for 8. Only
                // the first space is expected to be NotApplies.
                var smallFacility = ProjectContext.FromJson(project.ToJson());
                smallFacility.DimensionInputs.RemoveAll(d => d.MeasureId == "parking.facility_total_spaces");
                for (var index = 0; index < 2; index++)
                    Dimension(smallFacility, index, "parking.facility_total_spaces", 8, "ea");
                var run3 = Run(smallFacility);
                Verify(run3, "8 spaces or fewer", first, Applicability.NotApplies, Verdict.Undetermined,
                    null, null);

                // Stage four moves the permit date before the base date and expects exactly one
                // RULE-0324 row in total, NotApplies and Undetermined. It is checked inline
                // because Verify expects one row per element.
                var postRevision = ProjectContext.FromJson(project.ToJson());
                postRevision.PermitAppliedOn = new DateTime(2026, 7, 26);
                var run4 = Run(postRevision);
                var results = run4.Results.Where(r => r.RuleId == "RULE-0324").ToList();
                var pass4 = results.Count == 1 && results[0].Applicability == Applicability.NotApplies &&
                    results[0].Verdict == Verdict.Undetermined;
                cases.Add(new JObject { ["stage"] = "permit before 2026-07-27",
                    ["rule_id"] = "RULE-0324", ["element_id"] = null,
                    ["expected_applicability"] = "NotApplies",
                    ["expected_verdict"] = "Undetermined",
                    ["actual_applicability"] = results.FirstOrDefault()?.Applicability.ToString(),
                    ["actual_verdict"] = results.FirstOrDefault()?.Verdict.ToString(),
                    ["actual_provisional"] = null, ["actual_measured"] = null,
                    ["rows"] = results.Count,
                    ["message"] = results.FirstOrDefault()?.Message,
                    ["pass"] = pass4 });
                if (!pass4) throw new InvalidOperationException("Parking height live case differs: " +
                    cases.Last!.ToString(Formatting.None));

                // rolled_back is recorded here, before the outer finally performs the rollback.
                var output = new JObject
                {
                    ["test_only"] = true,
                    ["status_overridden_in_memory"] = true,
                    ["rule_version"] = draftVersion,
                    ["source_model"] = Path.GetFileName(sourcePath),
                    ["source_parking_spaces"] = parking.Count,
                    ["copied_family_type"] = typeName,
                    ["copied"] = inserted.Count,
                    ["parameters_added"] = parameterReport.Added.Count,
                    ["cases"] = cases, ["case_count"] = cases.Count,
                    ["stored_draft_rules_executed"] = 0,
                    ["rolled_back"] = true,
                    ["limitation"] = "실제 주차구획 패밀리를 격리 사본에 복사해 실행. " +
                        "유효높이 값은 시험 입력이며 실제 천장·보 하단 높이를 측정한 것이 아니다."
                };
                // The report file is written to disk, so it outlasts the rollback of the fixture
                // changes.
                File.WriteAllText(Path.Combine(folder, "TEST-ONLY-rule0324.json"), output.ToString());
                return output;
            }
            finally { if (source != null && source.IsValidObject) source.Close(false); }
        }
        finally { if (group.HasStarted() && !group.HasEnded()) group.RollBack(); }
    }

    /// <summary>
    /// Copy handler that always resolves type-name clashes in favour of the destination document's
    /// types.
    /// </summary>
    private sealed class UseDestinationTypes : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) =>
            DuplicateTypeAction.UseDestinationTypes;
    }
}
