/*
 * Records a confirmed openable or non-openable choice for one room's exterior panel group of one
 * type, and returns a changed clone of the project context. The patch must name exactly the five
 * expected fields with the right JSON types. The model must be a full extraction with relations,
 * and the named room and type must match one current panel group with the same panel keys. The
 * caller's expected default openable percent must equal the current one. The previous legal inputs
 * are pushed onto history before any existing choice for that room and type is replaced.
 */
using System;
using System.Linq;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Measures;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Rules;

public static class ConfirmedPanelOpeningPatch
{
    public static ProjectContext Apply(ProjectContext current, BIMChecker.Core.Extract.ExtractModel model,
        JObject patch, string reviewer)
    {
        string[] fields = { "room_key", "type_key", "panel_keys", "is_openable", "expected_default_percent" };
        // Equal counts plus name membership means the patch has all five fields and nothing else.
        if (patch.Properties().Count() != fields.Length ||
            patch.Properties().Any(p => !fields.Contains(p.Name)))
            throw new ArgumentException("커튼월 지정 필드를 확인하세요.");
        if (patch["room_key"]?.Type != JTokenType.String || patch["type_key"]?.Type != JTokenType.String ||
            patch["is_openable"]?.Type != JTokenType.Boolean ||
            patch["panel_keys"] is not JArray keys || keys.Count == 0 ||
            keys.Any(k => k.Type != JTokenType.String) ||
            patch["expected_default_percent"]?.Type is not (JTokenType.Integer or JTokenType.Float))
            throw new ArgumentException("정확한 Room·유형·패널 목록과 개폐 여부가 필요합니다.");
        // A full extraction here means relations are included and neither the category nor the
        // measure list is narrowed (both null).
        if (model.Project.RelationsIncluded != true || model.Project.ExtractedCategories != null ||
            model.Project.ExtractedMeasures != null)
            throw new ArgumentException("현재 모델의 전체 추출이 필요합니다.");
        // SingleOrDefault also throws if more than one group matches the pair.
        var group = PanelOpeningTypes.Groups(model).SingleOrDefault(g =>
            g.RoomKey == (string)patch["room_key"] && g.TypeKey == (string)patch["type_key"])
            ?? throw new ArgumentException("지정한 Room·유형이 현재 외부 패널 그룹에 없습니다.");
        // Both key lists are sorted ordinally, so order in the patch does not matter but
        // duplicates do: patch keys A, A against group panels A, B fail.
        if (!keys.Select(k => k.ToString()).OrderBy(s => s, StringComparer.Ordinal)
            .SequenceEqual(group.Panels.Select(p => p.Key.ToString()).OrderBy(s => s, StringComparer.Ordinal)))
            throw new ArgumentException("패널 목록이 달라졌습니다. 현재 모델을 다시 확인하세요.");
        // Without stored legal inputs the default is 25. The caller must send exactly this value,
        // so a choice made against a different default is refused.
        double current_default = current.RoomLegalInputs?.DefaultOpenablePercent ?? 25;
        if (!UnitConverter.IsFinite(current_default) || current_default < 0 || current_default > 100 ||
            (double)patch["expected_default_percent"] != current_default)
            throw new ArgumentException("프로젝트 기본 개폐율이 예상과 다릅니다.");
        if (string.IsNullOrWhiteSpace(reviewer))
            throw new ArgumentException("지정 이력을 기록할 사용자가 필요합니다.");
        // Work on a clone so a later validation failure or caller discard leaves current
        // untouched.
        var result = current.Clone();
        result.RoomLegalInputs ??= new RoomLegalInputConfiguration();
        var legal = result.RoomLegalInputs;
        legal.History.Add(new RoomLegalRevision
        {
            SavedAtUtc = legal.SavedAtUtc,
            Reviewer = legal.Reviewer,
            Fingerprint = legal.Fingerprint,
            Rooms = ProfileEditorService.Copy(legal.Rooms),
            PanelOpenings = ProfileEditorService.Copy(legal.PanelOpenings)
        });
        // Removing every earlier entry for this room and type first leaves exactly one choice for
        // the pair after the Add.
        legal.PanelOpenings.RemoveAll(p => p.RoomKey == group.RoomKey && p.TypeKey == group.TypeKey);
        legal.PanelOpenings.Add(group.Choice((bool)patch["is_openable"], reviewer));
        return result;
    }
}
