/*
 * Validates a user mapping profile against a rule package and builds a new, locally identified
 * package that contains the edited profile. CreatePackage calls Validate first and throws one
 * InvalidDataException with all messages joined by newlines. Otherwise it deep-copies package and
 * profile, bumps the profile version, replaces any profile with the same name, and stamps id,
 * build time, author, note and checksum. SaveNew then writes the result to a path that must not
 * exist yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BIMChecker.Core.Measures;
using Newtonsoft.Json;

namespace BIMChecker.Core.Rules
{
    /// <summary>Revit UI에서 분리한 프로필 편집/저장 로직.</summary>
    public static class ProfileEditorService
    {
        /// <summary>
        /// Compared against normalized categories, so map entries pass when NormalizeCategory turns
        /// their RevitCategory into one of these names.
        /// </summary>
        public static readonly string[] Categories =
        {
            "Rooms", "Doors", "Windows",
            "Walls", "Stairs", "Railings",
            "Parking", "Sprinklers",
            "FireAlarmDevices", "GenericModel",
        };

        /// <summary>
        /// Makes a deep copy through a JSON round trip with default serializer settings.
        /// </summary>
        public static T Copy<T>(T value) { return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value)); }

        public static List<string> Validate(RulePackage package, MappingProfile profile)
        {
            var errors = new List<string>();
            // A name that is blank or starts with the "일반 (" prefix is rejected.
            if (string.IsNullOrWhiteSpace(profile.Name) || profile.Name.StartsWith("일반 (")) errors.Add("사용자 프로필 이름을 입력해 주세요.");
            // A profile with no maps still passes here if it has at least one name-dictionary
            // entry. A null Names list counts as zero entries.
            if (profile.Maps.Count == 0 && (profile.Names?.Count ?? 0) == 0) errors.Add("매핑 또는 이름 사전을 하나 이상 추가해 주세요.");
            errors.AddRange(NameDictionary.Validate(profile.Names));
            for (int i = 0; i < profile.Maps.Count; i++)
            {
                var m = profile.Maps[i];
                // The local function captures i to give 1-based row numbers, so a fault on the
                // third map is reported as "3행: ...".
                void Error(string text) { errors.Add(string.Format("{0}행: {1}", i + 1, text)); }
                // MeasureId is preferred, and the older Measure field is the fallback when it is
                // null.
                var def = package.FindMeasure(m.MeasureId ?? m.Measure);
                if (def == null) Error("패키지에 없는 측정항목입니다.");
                else
                {
                    if (def.Scope != "element" && def.Scope != "room") Error("현재 편집기는 요소·Room 측정만 지원합니다.");
                    if (!string.IsNullOrWhiteSpace(def.TargetCategory)
                        && MappedMeasureResolver.NormalizeCategory(def.TargetCategory)
                           != MappedMeasureResolver.NormalizeCategory(m.RevitCategory))
                        Error("측정 정의와 대상 카테고리가 다릅니다.");
                    foreach (var error in MappingPolicy.Validate(def, m)) Error(error);
                    if (CandidateRecommender.IsForbidden(def, m.ParameterName, m.BuiltInParam, m.SharedParamGuid)) Error("측정 정의에서 금지한 대체 파라미터입니다.");
                }
                // This check and the ones after it run even when the measure was not found, so one
                // row can collect several messages.
                if (!Categories.Contains(MappedMeasureResolver.NormalizeCategory(m.RevitCategory))) Error("지원하지 않는 카테고리입니다.");
                if (!new[] { "instance", "type", "both" }.Contains(m.ApplyTo)) Error("인스턴스/타입 범위를 선택해 주세요.");
                if (m.Priority < 1) Error("우선순위는 1 이상이어야 합니다.");
                int connections = new[] { m.SharedParamGuid, m.BuiltInParam, m.ParameterName }.Count(x => !string.IsNullOrWhiteSpace(x));
                // Unless the mapping is computed, exactly one link must be filled. A GUID plus a
                // parameter name gives connections = 2, which is an error.
                if (!MappingPolicy.IsComputed(m) && connections != 1) Error("GUID, BuiltIn, 정확한 이름 중 한 가지 연결 경로만 입력해 주세요.");
                if (!string.IsNullOrWhiteSpace(m.SharedParamGuid) && !Guid.TryParse(m.SharedParamGuid, out _)) Error("GUID 형식이 올바르지 않습니다.");
            }
            // The key joins measure, normalized category and priority. Two rows both keyed
            // "M|Rooms|1" therefore collide and report one error for that key.
            foreach (var duplicate in profile.Maps.GroupBy(m => string.Format("{0}|{1}|{2}", m.MeasureId ?? m.Measure, MappedMeasureResolver.NormalizeCategory(m.RevitCategory), m.Priority)))
                if (duplicate.Count() > 1) errors.Add(duplicate.Key + ": 같은 측정·카테고리의 연결 순서를 서로 다르게 지정해 주세요.");
            return errors;
        }

        public static RulePackage CreatePackage(RulePackage source, MappingProfile profile)
        {
            var errors = Validate(source, profile);
            if (errors.Count > 0) throw new InvalidDataException(string.Join("\n", errors));
            var package = Copy(source);
            var edited = Copy(profile);
            // If source already has a profile with this name at version 3, the edit becomes
            // version 4. With no match, null + 1 stays null and the ?? falls back to 1.
            edited.Version = source.Profiles.FirstOrDefault(p => p.Name == edited.Name)?.Version + 1 ?? 1;
            package.Profiles.RemoveAll(p => p.Name == edited.Name);
            package.Profiles.Add(edited);
            package.PackageId = "local-" + Guid.NewGuid().ToString("N");
            package.BuiltAt = DateTime.UtcNow;
            package.BuiltBy = "Revit mapping editor";
            package.Note = source.Note + string.Format("\n원본 패키지: {0}; 사용자 확정 매핑: {1} v{2}", source.PackageId, edited.Name, edited.Version);
            package.Checksum = package.ComputeChecksum();
            // The checksum is computed last, after every other field is set, so it covers the
            // final content.
            return package;
        }

        public static void SaveNew(RulePackage package, string path)
        {
            package.Checksum = package.ComputeChecksum();
            // FileMode.CreateNew throws if the file already exists, so an existing package is
            // never overwritten. The text is written as UTF-8 without a BOM.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                writer.Write(JsonConvert.SerializeObject(package, RulePackage.SerializerSettings));
        }
    }
}
