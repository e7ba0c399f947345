/*
 * Applies explicitly confirmed project settings from a JSON patch onto a clone of the context, and
 * computes a SHA-256 fingerprint of a context's JSON form. Only whitelisted keys are accepted.
 * Domains must be a non-empty, duplicate-free list of supported codes. Every other value must be a
 * non-blank string, which is checked per key. Setting building use or jurisdiction clears their
 * estimated and approximate markers. Changing the phase resets phase-dependent data, and dates
 * must parse in strict yyyy-MM-dd form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Rules;

public static class ConfirmedProjectPatch
{
    /// <summary>
    /// Any difference in the serialized JSON changes the result, which is 64 lowercase hex
    /// characters with the separators removed.
    /// </summary>
    public static string Fingerprint(ProjectContext context)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(context.ToJson()))).Replace("-", "").ToLowerInvariant();
    }

    public static ProjectContext Apply(
        ProjectContext current,
        JObject patch,
        IEnumerable<string> phases)
    {
        string[] allowed = {
            "building_use", "jurisdiction_code", "sigungu", "base_date",
            "permit_applied_on", "phase_name", "profile_name", "domains"
        };
        // An empty patch is rejected as well as any unknown key.
        if (!patch.HasValues || patch.Properties().Any(p => !allowed.Contains(p.Name)))
            throw new ArgumentException("명시 설정 항목만 허용합니다.");
        var result = current.Clone();
        foreach (var item in patch.Properties())
        {
            if (item.Name == "domains")
            {
                // Distinct uses ordinal string equality, so codes A, A give one distinct value
                // against a count of two and are rejected.
                if (item.Value is not JArray values || values.Count == 0 ||
                    values.Any(v => v.Type != JTokenType.String ||
                        !ProjectContext.DomainList.Any(d => d.Code == v.ToString())) ||
                    values.Select(v => v.ToString()).Distinct().Count() != values.Count)
                    throw new ArgumentException("검토 공종은 중복 없는 지원 코드 목록이어야 합니다.");
                // The list is replaced wholesale, not merged with existing domains.
                result.Domains = values.Select(v => v.ToString()).ToList();
                continue;
            }
            // Numbers or booleans are refused even if their text would pass, because only JSON
            // strings are accepted.
            if (item.Value.Type != JTokenType.String)
                throw new ArgumentException("설정은 빈 값이 아닌 문자열이어야 합니다: " + item.Name);
            // Trimming makes a whitespace-only value fail the empty check below.
            string value = item.Value.ToString().Trim();
            if (value.Length == 0) throw new ArgumentException("설정값 없음: " + item.Name);
            switch (item.Name)
            {
                case "building_use":
                    if (!ProjectContext.BuildingUses.Contains(value))
                        throw new ArgumentException("미지원 용도");
                    result.BuildingUse = value; Touch("use"); break;
                case "jurisdiction_code":
                    if (!ProjectContext.DefaultSidos.Any(s => s.Code == value))
                        throw new ArgumentException("미지원 지역 코드");
                    result.JurisdictionCode = value; Touch("jurisdiction"); break;
                // Sigungu and profile name get no check beyond being non-blank.
                case "sigungu": result.Sigungu = value; break;
                case "profile_name": result.ProfileName = value; break;
                case "phase_name":
                    if (!phases.Contains(value)) throw new ArgumentException("문서에 없는 공정");
                    // Resetting happens only on a real change; re-sending the current phase keeps
                    // categories, room scopes and review inputs.
                    if (result.PhaseName != value)
                    {
                        result.CompleteCategories.Clear();
                        result.RoomScopes = null;
                        result.ReviewInputs = null;
                    }
                    result.PhaseName = value; break;
                case "base_date": result.BaseDate = Date(value); break;
                case "permit_applied_on":
                    result.PermitAppliedOn = Date(value); break;
            }
        }
        return result;
        // Removing the key from both sets marks the value as confirmed rather than estimated or
        // approximate.
        void Touch(string key)
        {
            result.Estimated.Remove(key);
            result.Approximate.Remove(key);
        }
    }

    /// <summary>
    /// Exact parsing rejects single-digit months or days and any time part.
    /// </summary>
    static DateTime Date(string value) =>
        DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var result)
            ? result : throw new ArgumentException("날짜는 yyyy-MM-dd 형식이어야 합니다.");
}
