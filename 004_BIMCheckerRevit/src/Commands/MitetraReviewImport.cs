/*
 * Imports a reviewed database back into the Revit project it was exported from. It re-runs the
 * checks against the current model and stores the merged context and both reviews in the document.
 * The inputs are validated in this order: model GUID, visual file checksums, captured review
 * state, draft review schema, and phase. After that, the package must be runnable or the import
 * throws. The run is archived to disk, then the context and review JSON are written in one
 * transaction. Opening the results panel is attempted last, and a failure there only adds a
 * warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Reports;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using BIMChecker.Revit.Storage;
using BIMChecker.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Commands;

public static class MitetraReviewImport
{
    public static string ImportReview(Document document, string databasePath, string visualHashes)
    {
        RevitThreadGuard.AssertAccess();
        var data = MitetraModelDatabase.Load(databasePath);
        // A missing or unparsable model_guid, or a GUID from another document, is rejected.
        if (!Guid.TryParse((string)data.Manifest["model_guid"]!, out var modelGuid) || modelGuid != document.CreationGUID)
            throw new InvalidOperationException("다른 Revit 모델의 검토 자료입니다.");
        // visualHashes must be a JSON array. Every entry bound in the manifest must have a
        // deep-equal match in it, while extra supplied entries are allowed. For example, bound
        // [A,B] passes with [A,B,C] but fails with [A]. A missing or empty bound list always
        // fails.
        var files = JArray.Parse(visualHashes);
        if (data.Manifest["visual_files"] is not JArray bound || bound.Count == 0 ||
            bound.Any(e => !files.Any(f => JToken.DeepEquals(e, f))))
            throw new InvalidOperationException("검토 자료와 표시 모델의 체크섬이 일치하지 않습니다.");
        // The review_state must be exactly "captured"; any other value or a missing one means the
        // geometry was edited after export.
        if ((string?)data.Manifest["review_state"] != "captured")
            throw new InvalidOperationException("Draft에서 모델을 수정했습니다. 형상을 반영하고 다시 내보낸 뒤 검토하세요.");
        if ((string?)data.Manifest["draft_review"]?["schema"] != "garnevia-draft-review-1")
            throw new InvalidOperationException("Draft 법규 검토 결과가 없습니다.");
        var currentContext = ProjectContextStore.Load(document);
        // The phase saved in the document must equal the exported phase and must still exist by
        // name.
        if (currentContext.PhaseName != data.Context.PhaseName ||
            !document.Phases.Cast<Phase>().Any(p => p.Name == data.Context.PhaseName))
            throw new InvalidOperationException("Revit 검토 공정과 가져올 자료의 공정이 다릅니다.");
        // The merged context drives package inspection, extraction and the checks, and it is the
        // context written back to the document.
        var context = DraftReview.MergeContext(data, currentContext);
        var reviewed = ReviewedPackage.Inspect(
            AddinSettings.Load().ResolvePackagePath(),
            Path.Combine(RulePackageLocator.RootFolder, "package-trust.json"),
            context);
        if (!reviewed.CanRun) throw new InvalidOperationException(reviewed.Describe());
        var package = reviewed.Package!;
        var profile = package.Profiles.FirstOrDefault(p => p.Name == context.ProfileName);
        var snapshot = RevitExtractor.Extract(
            document,
            context.PhaseName,
            profile);
        if (context.RoomScopes is not null && !context.RoomScopes.Apply(snapshot)) snapshot.Diagnostics.Add("ROOM 범위 재확인 필요");
        if (context.ReviewInputs is not null && !context.ReviewInputs.Apply(snapshot)) snapshot.Diagnostics.Add("검토 입력 재확인 필요");
        foreach (var category in context.CompleteCategories)
            snapshot.Completeness.Entries.Add(new CompletenessEntry { Category = category, ScopeKey = "project", State = CompletenessState.Complete, Evidence = "저장된 프로젝트 설정의 사용자 범위 확인" });
        // Results come from re-running the checks on the current model, not from the exported
        // measurements.
        var run = CheckEngine.Run(package, snapshot, context, new MappedMeasureResolver(), profile);
        run.Warnings.AddRange(reviewed.Warnings);
        // The archive is saved under the runs folder before the transaction. It is passed to the
        // results panel afterwards.
        var savedRun = new RunArchive
        {
            Run = run,
            Snapshot = snapshot,
            Context = context.Clone(),
            Package = package
        }.Save(Path.Combine(RulePackageLocator.RootFolder, "runs"));
        // Both the imported review and the fresh run are kept, stamped with the UTC time in
        // round-trip "o" format.
        var draftReview = new JObject
        {
            ["source_review"] = data.Manifest["draft_review"]!.DeepClone(),
            ["current_review"] = JObject.FromObject(run),
            ["imported_at"] = DateTime.UtcNow.ToString("o")
        };
        using var t = new Transaction(document, "Draft 법규 검토 가져오기");
        t.Start();
        ProjectContextStore.WriteEntity(document, context);
        var schemaGuid = new Guid("7333ab73-0525-49fd-a59c-932c8354c5f9");
        // The schema is looked up first and built only if absent. It has a single public string
        // field, Json.
        var schema = Schema.Lookup(schemaGuid);
        if (schema is null)
        {
            var builder = new SchemaBuilder(schemaGuid);
            builder.SetSchemaName("GarneviaDraftReview");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Json", typeof(string));
            schema = builder.Finish();
        }
        var entity = new Entity(schema);
        entity.Set("Json", draftReview.ToString(Formatting.None));
        // Setting the entity replaces any earlier entity of this schema on ProjectInformation, so
        // each import overwrites the previous review.
        document.ProjectInformation.SetEntity(entity);
        if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("검토 자료 저장을 완료하지 못했습니다.");
        // This runs after the commit, so a panel failure cannot undo the stored data. It only adds
        // a warning to the returned text.
        try
        {
            RunCheckCommand.ShowResults(new Autodesk.Revit.UI.UIApplication(document.Application), run, package, document.Title, savedRun);
        }
        catch (Exception ex)
        {
            run.Warnings.Add("결과는 저장됐지만 패널을 열지 못했습니다: " + ex.Message);
        }
        return "검토 조건과 결과를 저장했습니다. 현재 Revit 모델로 다시 검토한 결과:\n" +
               run.Summary() + "\n" + string.Join("\n", run.Warnings);
    }
}
