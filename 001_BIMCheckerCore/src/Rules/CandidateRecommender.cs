/*
 * Scores a measure definition's parameter candidates so a user can review them. Rank checks each
 * candidate: a category, type or forbidden-substitute failure blocks it, while a matching category
 * and type add points, and name evidence adds more. The list is then sorted with unblocked
 * candidates first, by score from highest to lowest, then by ordinal tie-breaks. Normalize makes
 * every name comparison ignore case, spacing and punctuation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BIMChecker.Core.Measures;

namespace BIMChecker.Core.Rules;

public sealed class CandidateRecommendation
{
    public ParameterCandidate Candidate { get; set; } = new();
    public int Score { get; set; }
    public bool Blocked { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>
    /// A blocked candidate shows "적용 불가" in place of its score.
    /// </summary>
    public string Display => (Blocked ? "적용 불가"
        : "검토 후보 " + Score) + " · " + Candidate.Display + " · " + Reason;
}

/// <summary>측정 정의에 매핑된 파라미터만 후보로 다루며 이름·출처로는 자동확정하지 않는다.</summary>
public static class CandidateRecommender
{
    /// <summary>
    /// Removes everything except letters and digits after lower-casing, so "Nominal Width" becomes
    /// "nominalwidth".
    /// </summary>
    private static string Normalize(string? value)
        => Regex.Replace((value ?? "").ToLowerInvariant(), @"[^\p{L}\p{N}]", "");

    public static bool IsForbidden(MeasureDefinition measure, string name, string builtIn, string guid)
    {
        // For door.clear_width, built-in parameters that normalize to doorwidth or
        // familywidthparam are always forbidden. Generic width names are forbidden only when the
        // candidate has neither a GUID nor a built-in identifier.
        if (measure.MeasureId == "door.clear_width" &&
            new[] { "doorwidth", "familywidthparam" }.Contains(Normalize(builtIn)))
            return true;
        if (measure.MeasureId == "door.clear_width" &&
            (string.IsNullOrWhiteSpace(guid) && string.IsNullOrWhiteSpace(builtIn) &&
             new[] { "width", "폭", "너비", "명목폭", "nominalwidth" }.Contains(Normalize(name))))
            return true;
        // Entries that normalize to empty are skipped, so they cannot match a blank name, built-in
        // or GUID.
        return (measure.ForbiddenSubstitutes ?? new List<string>())
            .Any(f => Normalize(f).Length > 0 &&
                new[] { name, builtIn, guid }.Any(v => Normalize(v) == Normalize(f)));
    }

    public static List<CandidateRecommendation> Rank(
        MeasureDefinition measure, string scannedCategory, IEnumerable<ParameterCandidate> candidates)
    {
        return candidates.Select(candidate =>
        {
            var r = new CandidateRecommendation { Candidate = candidate };
            var reasons = new List<string>();
            void Block(string reason) { r.Blocked = true; reasons.Add(reason); }
            // A candidate with no category of its own inherits the category that was scanned.
            var category = candidate.Category.Length == 0 ? scannedCategory : candidate.Category;
            if (!string.IsNullOrWhiteSpace(measure.TargetCategory) &&
                MappedMeasureResolver.NormalizeCategory(category) !=
                MappedMeasureResolver.NormalizeCategory(measure.TargetCategory))
                Block("카테고리 불일치");
            else { r.Score += 10; reasons.Add("조회 카테고리 일치"); }
            // Blocking does not reset the score, so a blocked candidate can still gain points from
            // the other checks. It still sorts after every unblocked one.
            if (IsForbidden(measure, candidate.Name, candidate.BuiltIn, candidate.SharedGuid))
                Block("측정 정의의 금지 대체항목");
            // A count measure also accepts an integer candidate.
            if (candidate.ValueKind != measure.ValueType &&
                !(measure.ValueType == "count" && candidate.ValueKind == "integer"))
                Block("자료형·단위 차원 불일치: " + candidate.ValueKind + " → " + measure.ValueType);
            else { r.Score += 20; reasons.Add("자료형·단위 차원 일치 (" + (measure.CanonicalUnit ?? "단위 미정") + ")"); }
            var name = Normalize(candidate.Name);
            // An exact display-name match adds 40. Otherwise each word of two or more characters
            // from the measure ID and display name that appears in the name or built-in adds 5, up
            // to 20. For example, door.clear_width yields door, clear and width, so two hits add
            // 10.
            if (name.Length > 0 && name == Normalize(measure.DisplayName))
            { r.Score += 40; reasons.Add("표시명 일치"); }
            else
            {
                var evidence = string.Concat(measure.MeasureId, " ", measure.DisplayName);
                var words = Regex.Split(evidence, @"[^\p{L}\p{N}]+")
                    .Where(w => w.Length >= 2).Select(Normalize).Distinct().ToList();
                int hits = words.Count(w => name.Contains(w) || Normalize(candidate.BuiltIn).Contains(w));
                if (hits > 0) { r.Score += Math.Min(20, hits * 5); reasons.Add("이름 단서 " + hits + "개 일치"); }
                else reasons.Add("의미를 뒷받침하는 이름 단서 없음");
            }
            reasons.Add("실제 의미·산정 규약은 사용자 확인 필요");
            r.Reason = string.Join(" / ", reasons);
            return r;
        }).OrderBy(r => r.Blocked).ThenByDescending(r => r.Score)
          .ThenBy(r => r.Candidate.Name, StringComparer.Ordinal)
          .ThenBy(r => r.Candidate.SourceDocument, StringComparer.Ordinal)
          .ThenBy(r => r.Candidate.LinkPath, StringComparer.Ordinal)
          .ThenBy(r => r.Candidate.ApplyTo, StringComparer.Ordinal).ToList();
    }
}
