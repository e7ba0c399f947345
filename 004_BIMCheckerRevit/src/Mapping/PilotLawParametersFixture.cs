/*
 * Runs the law-parameter binder against an isolated Revit fixture model, checks what it left in
 * the document, and returns a JSON report. Run binds every catalog group inside a transaction
 * group and reads the binding table back to compare each parameter's GUID, data type, type or
 * instance binding, and category. It then binds again to confirm nothing changes. Next it sets
 * glass data on one window's type and a designation on that one window, extracts again, and checks
 * where the values land. After rolling that back, it plants a same-named parameter with a
 * different definition and expects the binder to skip it as a conflict.
 */
using Autodesk.Revit.DB;
using BIMChecker.Core.Measures;
using BIMChecker.Revit.Extractor;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Mapping;

/// <summary>
/// 법재료 바인딩 실측. 공유 매개변수는 파일로 존재해야 하므로(이름->GUID)
/// 이 하니스가 검토 후보와 같은 내용의 임시 파일을 쓴다.
/// 버튼 클릭과 선택 창은 이 월드의 계약이 아니다(후보 범위 밖).
/// </summary>
internal static class PilotLawParametersFixture
{
    public static JObject Run(Document doc, string phaseName, string folder)
    {
        // Any document whose title lacks the fixture prefix is refused before anything is written
        // or bound.
        if (!doc.Title.StartsWith("basic_sample2_fixture")) throw new InvalidOperationException("Isolated fixture required");

        var sharedParameterFile = Path.Combine(folder, "TEST-ONLY-BIMChecker_SharedParameters.txt");
        // Every catalog group id is passed, so the first bind must add every catalog parameter;
        // the count check below depends on this.
        var groups = ModelParameterCatalog.Groups.Select(g => g.Id).ToList();
        using var group = new TransactionGroup(doc, "TEST ONLY law parameters");
        // Started before any binding so that the binding and the window edits can all be undone by
        // one RollBack.
        group.Start();
        try
        {
            var report = LawParameterBinder.Bind(doc, groups, sharedParameterFile);
            // Used only for the report's parking_category_bindable value; the ?. there tolerates a
            // null category.
            var category = Category.GetCategory(doc, BuiltInCategory.OST_Parking);
            var all = ModelParameterCatalog.All.ToList();
            if (report.Conflicts.Count > 0 || report.Added.Count != all.Count) throw new InvalidOperationException("Binder result differs: " + report.Summary());

            // 실제 바인딩 테이블로 모든 항목을 되읽는다(이 Revit 파일에 남은 것과 일치해야 한다).
            var bindings = new Dictionary<string, (Definition Definition, ElementBinding Binding)>();
            // Entries are kept only when the key is a Definition and the value an ElementBinding,
            // keyed by name, so a later entry with the same name overwrites an earlier one.
            var iterator = doc.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                if (iterator.Key is Definition definition && iterator.Current is ElementBinding binding)
                    bindings[definition.Name] = (definition, binding);
            }
            foreach (var parameter in all)
            {
                if (!bindings.TryGetValue(parameter.Name, out var entry)) throw new InvalidOperationException("Not bound: " + parameter.Name);
                // Single throws unless exactly one shared parameter element carries this name.
                var shared = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().Single(s => s.Name == parameter.Name);
                // Any category string not listed maps to Project Information.
                var target = Category.GetCategory(doc, parameter.Category switch
                {
                    "Windows" => BuiltInCategory.OST_Windows,
                    "Floors" => BuiltInCategory.OST_Floors,
                    "Parking" => BuiltInCategory.OST_Parking,
                    "Levels" => BuiltInCategory.OST_Levels,
                    _ => BuiltInCategory.OST_ProjectInformation
                });
                var bound = entry.Binding.Categories.Cast<Category>().Any(c => c.Id == target.Id);
                // Any kind not listed is expected to be a plain Number.
                var expectedType = parameter.Kind switch
                {
                    ModelParameterKind.YesNo => SpecTypeId.Boolean.YesNo,
                    ModelParameterKind.Length => SpecTypeId.Length,
                    ModelParameterKind.Integer => SpecTypeId.Int.Integer,
                    ModelParameterKind.Text => SpecTypeId.String.Text,
                    ModelParameterKind.HeatTransferCoefficient => SpecTypeId.HeatTransferCoefficient,
                    ModelParameterKind.Area => SpecTypeId.Area,
                    _ => SpecTypeId.Number
                };
                // Four checks in one: GUID, data type, binding kind (a parameter with OnType true
                // must have a TypeBinding, and one with OnType false must not), and the target
                // category among the bound ones.
                if (shared.GuidValue != parameter.Guid || entry.Definition.GetDataType() != expectedType || entry.Binding is TypeBinding != parameter.OnType || !bound)
                    throw new InvalidOperationException("Binding differs: " + parameter.Name);
            }

            // 다시 실행해도 바뀌는 것이 없어야 한다(멱등).
            var second = LawParameterBinder.Bind(doc, groups, sharedParameterFile);
            // A repeat bind must add nothing, report no conflict, and find every catalog parameter
            // already present.
            if (second.Added.Count != 0 || second.Conflicts.Count != 0 || second.AlreadyPresent.Count != all.Count)
                throw new InvalidOperationException("Second bind was not idempotent: " + second.Summary());

            // 실제 창을 지정해 끝까지 측정한다.
            var extracted = RevitExtractor.Extract(doc, phaseName);
            // Takes the first host-model window, with an empty LinkPath, that resolves to a
            // FamilyInstance; First throws if there is none.
            var window = extracted.Windows.Where(w => w.Key.LinkPath == "").Select(w => doc.GetElement(w.Key.UniqueId)).OfType<FamilyInstance>().First();
            var type = window.Symbol;
            // Committed inside the open group so the extractor sees the values, yet the group
            // rollback still undoes them.
            using (var transaction = new Transaction(doc, "TEST ONLY type glass"))
            {
                transaction.Start();
                // 형식이 유리 짜임을 답한다.
                type.GetParameters("BIMChecker_GlassPaneCount").Single().Set(1);
                type.GetParameters("BIMChecker_GlassPane1Kind").Single().Set("Tempered");
                // 0.005 m is converted to Revit's internal feet, about 0.0164, before Set.
                type.GetParameters("BIMChecker_GlassPane1Thickness").Single().Set(UnitUtils.ConvertToInternalUnits(0.005, UnitTypeId.Meters));
                // 지정은 인스턴스다(소방용 창호 설치 표시).
                window.GetParameters("BIMChecker_IsFirefighterAccessWindow").Single().Set(1);
                if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Type glass commit failed");
            }
            var after = RevitExtractor.Extract(doc, phaseName);
            // Collects the UniqueIds of every placed window that shares the edited type.
            var sameType = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Windows).WhereElementIsNotElementType()
                .OfType<FamilyInstance>().Where(i => i.Symbol.Id == type.Id).Select(i => i.UniqueId).ToHashSet();
            var measured = after.Windows.Where(w => w.Key.LinkPath == "" && sameType.Contains(w.Key.UniqueId)).ToList();
            // Each such window must show one tempered pane 0.005 m thick within 1e-9. A null
            // FirefighterGlazing makes the pane count null, which differs from 1, so that window
            // fails too.
            if (measured.Count == 0 || measured.Any(w => w.FirefighterGlazing?.Panes.Count != 1 || w.FirefighterGlazing.Panes[0].Kind != GlassPaneKind.Tempered || Math.Abs(w.FirefighterGlazing.Panes[0].ThicknessMeters!.Value - 0.005) > 1e-9))
                throw new InvalidOperationException("Type glass data did not reach every instance");
            // 개별 지정은 설정한 창에만(인스턴스 지정이라 다른 창에 새지 않는다).
            var designated = after.Windows.Count(w => w.ConditionFacts?.Any(f => f.MeasureId == "window.firefighter_access" && f.Value == 1) == true);
            if (designated != 1) throw new InvalidOperationException("Instance designation leaked to other windows: " + designated);
            // Undoes the binding and the edits so the conflict case starts from a model without
            // the catalog parameters.
            group.RollBack();

            // 이름은 같고 다른 정의가 있으면 버리고 실행 보고에 남긴다(데이터를 훼손하지 않는다).
            using (var guard = new TransactionGroup(doc, "TEST ONLY law parameter conflict"))
            {
                guard.Start();
                // This application-wide setting is saved so it can be restored below and in
                // finally.
                var original = doc.Application.SharedParametersFilename;
                try
                {
                    var conflicting = Path.Combine(folder, "TEST-ONLY-conflicting-parameters.txt");
                    // A header-only shared parameter file, so it can be opened and a group created
                    // in it.
                    File.WriteAllText(conflicting,
                        "# Test definitions\r\n" +
                        "*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n" +
                        "*GROUP\tID\tNAME\r\n" +
                        "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
                    doc.Application.SharedParametersFilename = conflicting;
                    using (var transaction = new Transaction(doc, "TEST ONLY conflicting parameter"))
                    {
                        transaction.Start();
                        var file = doc.Application.OpenSharedParameterFile();
                        var conflictGroup = file.Groups.Create("TEST ONLY conflict");
                        // Same name as a catalog parameter but typed as Text, so the definition
                        // differs from the catalog's.
                        using var options = new ExternalDefinitionCreationOptions("BIMChecker_IsHeatedFloor", SpecTypeId.String.Text);
                        var definition = conflictGroup.Definitions.Create(options);
                        var instanceCategories = doc.Application.Create.NewCategorySet();
                        instanceCategories.Insert(Category.GetCategory(doc, BuiltInCategory.OST_Floors));
                        doc.ParameterBindings.Insert(definition, doc.Application.Create.NewInstanceBinding(instanceCategories), GroupTypeId.Data);
                        transaction.Commit();
                    }
                    doc.Application.SharedParametersFilename = original;
                    // Binds only the floor_heating group and uses a separate file path.
                    var conflictReport = LawParameterBinder.Bind(doc, ["floor_heating"], Path.Combine(folder, "TEST-ONLY-BIMChecker_SharedParameters-2.txt"));
                    // Expects exactly one conflict, naming the planted parameter, and one fewer
                    // added than the group holds: if the group has 3 parameters, 2 must be added.
                    if (conflictReport.Conflicts.Count != 1 || !conflictReport.Conflicts[0].StartsWith("BIMChecker_IsHeatedFloor") || conflictReport.Added.Count != ModelParameterCatalog.All.Count(p => p.Group == "floor_heating") - 1)
                        throw new InvalidOperationException("Conflict handling differs: " + conflictReport.Summary());
                    var result = new JObject
                    {
                        ["test_only"] = true,
                        ["catalog_parameters"] = all.Count,
                        ["added"] = report.Added.Count,
                        ["second_bind_added"] = second.Added.Count,
                        ["type_parameters"] = all.Count(p => p.OnType),
                        ["same_type_windows_with_glass_data"] = measured.Count,
                        ["designated_windows"] = designated,
                        ["conflict_skipped"] = conflictReport.Conflicts[0],
                        ["parking_category_bindable"] = category?.AllowsBoundParameters,
                        ["rolled_back"] = true,
                        ["limitation"] = "시험 복사본에서 바인딩을 되읽어 대조. 설정 창의 버튼과 선택 창은 자동 시험 범위 밖."
                    };
                    // The same JSON is written to the folder and returned.
                    File.WriteAllText(Path.Combine(folder, "TEST-ONLY-law-parameters.json"), result.ToString());
                    return result;
                }
                finally
                {
                    doc.Application.SharedParametersFilename = original;
                    // The guard is never committed, so on a normal return this rolls back the
                    // planted conflicting binding.
                    if (guard.HasStarted() && !guard.HasEnded()) guard.RollBack();
                }
            }
        }
        finally
        {
            // On success the group has already been rolled back, so this acts only when an
            // exception left it open.
            if (group.HasStarted() && !group.HasEnded()) group.RollBack();
        }
    }
}
