/*
 * Binds the shared parameters that the selected regulatory groups require to a Revit document, and
 * records each outcome in a LawParameterReport. Bind filters the catalog by group and makes sure a
 * definition file exists. It then points the application at that file for the duration of the call
 * and indexes the document's current bindings. Inside one transaction, each wanted parameter
 * either widens an existing binding of the same shape with its missing category, or gets a reused
 * or newly created external definition bound to it. Spec and Category turn catalog kinds and
 * category names into Revit identifiers. The previous shared parameter filename is restored on
 * every exit path.
 */
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;
using Autodesk.Revit.DB;
using System.IO;

namespace BIMChecker.Revit.Mapping;

/// <summary>Creates a project-owned shared parameter surface under the regulatory schema.</summary>
public static class LawParameterBinder
{
    /// <summary>
    /// Every definition looked up or created by Bind lives in this single group of the shared
    /// parameter file.
    /// </summary>
    private const string GroupName = "JalmeVik";

    /// <summary>
    /// The spec returned here is used both to create definitions and to compare shapes, so any
    /// unmapped kind falls back to a plain number and all such kinds compare as equal.
    /// </summary>
    private static ForgeTypeId Spec(ModelParameterKind kind) => kind switch
    {
        ModelParameterKind.YesNo => SpecTypeId.Boolean.YesNo,
        ModelParameterKind.Length => SpecTypeId.Length,
        ModelParameterKind.Integer => SpecTypeId.Int.Integer,
        ModelParameterKind.Text => SpecTypeId.String.Text,
        ModelParameterKind.HeatTransferCoefficient => SpecTypeId.HeatTransferCoefficient,
        ModelParameterKind.Area => SpecTypeId.Area,
        _ => SpecTypeId.Number,
    };

    /// <summary>
    /// Only five catalog category names are recognized; any other name throws from inside the
    /// binding loop and leaves Bind before the commit.
    /// </summary>
    private static BuiltInCategory Category(string category) => category switch
    {
        "Windows" => BuiltInCategory.OST_Windows,
        "Floors" => BuiltInCategory.OST_Floors,
        "Parking" => BuiltInCategory.OST_Parking,
        "Levels" => BuiltInCategory.OST_Levels,
        "Project" => BuiltInCategory.OST_ProjectInformation,
        _ => throw new ArgumentException($"Unsupported parameter category: {category}"),
    };

    /// <summary>Adds or widens missing parameters and joins them to every required category.</summary>
    public static LawParameterReport Bind(Document doc, IEnumerable<string> groups, string? definitionFile = null)
    {
        if (doc.IsReadOnly) throw new InvalidOperationException("읽기 전용 문서에는 파라미터를 추가할 수 없습니다.");
        // Group matching is exact string membership in the supplied sequence, which is enumerated
        // once per catalog entry.
        var wanted = ModelParameterCatalog.All.Where(p => groups.Contains(p.Group)).ToList();
        var report = new LawParameterReport();
        // With no matching entries, an empty report is returned before any file, setting or
        // document is touched.
        if (wanted.Count == 0) return report;

        // Without an explicit file, a per-user path under local application data is used, and its
        // folder is created even when the file already exists.
        string path = definitionFile ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Garnevia", "BIMChecker", "BIMChecker_SharedParameters.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A new file gets only the header lines of the tab-separated shared parameter format, so
        // it starts with no groups or parameters.
        if (!File.Exists(path))
            File.WriteAllText(path,
                "# JalmeVik shared parameters\r\n" +
                "*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n" +
                "*GROUP\tID\tNAME\r\n" +
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");

        // The application's own setting is saved so the finally block can restore it after the
        // redirect needed by OpenSharedParameterFile.
        string previous = doc.Application.SharedParametersFilename;
        try
        {
            doc.Application.SharedParametersFilename = path;
            var file = doc.Application.OpenSharedParameterFile()
                ?? throw new InvalidOperationException("공유 파라미터 파일을 열 수 없습니다: " + path);
            var group = file.Groups[GroupName] ?? file.Groups.Create(GroupName);

            // index existing model parameters so old names with another shape are reported
            var existing = new Dictionary<string, (Definition def, ElementBinding binding)>();
            // Bindings are indexed by name only, so if two definitions share a name, the later one
            // overwrites the earlier in the index.
            var forward = doc.ParameterBindings.ForwardIterator();
            while (forward.MoveNext())
                if (forward.Key is Definition d && forward.Current is ElementBinding b) existing[d.Name] = (d, b);

            using var tx = new Transaction(doc, "BIMChecker 법규 파라미터 추가");
            tx.Start();
            foreach (var wantedParam in wanted)
            {
                var category = Autodesk.Revit.DB.Category.GetCategory(doc, Category(wantedParam.Category));
                // A category missing from the document, or one that refuses bound parameters, is
                // reported as a conflict and the parameter is skipped.
                if (category is null || !category.AllowsBoundParameters)
                {
                    report.Conflicts.Add(wantedParam.Name + ": 범주에 바인딩 불가");
                    continue;
                }
                if (existing.TryGetValue(wantedParam.Name, out var current))
                {
                    // Shape means the same data type and the same type-versus-instance binding;
                    // for example, an existing instance-bound Length parameter that the catalog
                    // wants on types becomes a conflict and is left unchanged.
                    bool sameShape = current.def.GetDataType() == Spec(wantedParam.Kind)
                        && current.binding is TypeBinding == wantedParam.OnType;
                    if (!sameShape) { report.Conflicts.Add(wantedParam.Name + ": 같은 이름의 다른 형식 파라미터"); continue; }
                    if (current.binding.Categories.Contains(category)) { report.AlreadyPresent.Add(wantedParam.Name); continue; }

                    // Keep every existing category and add the missing regulatory category.
                    var merged = doc.Application.Create.NewCategorySet();
                    // The new binding has to carry every old category too, because ReInsert
                    // replaces the whole binding.
                    foreach (Category existingCategory in current.binding.Categories) merged.Insert(existingCategory);
                    merged.Insert(category);
                    ElementBinding widened = wantedParam.OnType
                        ? doc.Application.Create.NewTypeBinding(merged)
                        : doc.Application.Create.NewInstanceBinding(merged);
                    bool widenedOk = doc.ParameterBindings.ReInsert(current.def, widened, GroupTypeId.Data);
                    // The index is updated so that a later catalog entry with the same name sees
                    // the widened binding and reports it as already present.
                    if (widenedOk) { report.CategoryAdded.Add(wantedParam.Name); existing[wantedParam.Name] = (current.def, widened); }
                    else report.Conflicts.Add(wantedParam.Name + ": 범주 추가 거부");
                    continue;
                }

                // A definition already in the file group is reused only when its GUID and data
                // type match the catalog; otherwise binding it would attach a different parameter
                // under the wanted name.
                var definition = group.Definitions[wantedParam.Name] as ExternalDefinition;
                if (definition is null)
                {
                    using var options = new ExternalDefinitionCreationOptions(wantedParam.Name, Spec(wantedParam.Kind))
                    { GUID = wantedParam.Guid, Description = wantedParam.Label, UserModifiable = true };
                    definition = group.Definitions.Create(options) as ExternalDefinition;
                }
                else if (definition.GUID != wantedParam.Guid
                         || definition.GetDataType() != Spec(wantedParam.Kind))
                {
                    report.Conflicts.Add(wantedParam.Name + ": 공유 파라미터 파일의 정의가 다름");
                    continue;
                }

                var set = doc.Application.Create.NewCategorySet();
                set.Insert(category);
                ElementBinding binding = wantedParam.OnType
                    ? doc.Application.Create.NewTypeBinding(set)
                    : doc.Application.Create.NewInstanceBinding(set);
                bool ok = doc.ParameterBindings.Insert(definition!, binding, GroupTypeId.Data);
                // The index is updated so that a duplicate catalog entry for this name goes
                // through the existing-binding path.
                if (ok) { report.Added.Add(wantedParam.Name); existing[wantedParam.Name] = (definition!, binding); }
                else report.Conflicts.Add(wantedParam.Name + ": 바인딩 거부");
            }

            // Runs that produce only already-present entries or conflicts roll back, so the
            // document is left unchanged.
            if (report.Added.Count + report.CategoryAdded.Count == 0) tx.RollBack();
            else if (tx.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("파라미터 추가 트랜잭션이 완료되지 않았습니다.");
            return report;
        }
        finally { doc.Application.SharedParametersFilename = previous; }
    }
}
