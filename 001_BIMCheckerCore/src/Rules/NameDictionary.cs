/*
 * Maps names found in a model to standard names through profile entries keyed by category, field
 * and original name. Resolve looks up one original name case-insensitively and reports a conflict
 * as null. Validate checks a list of entries for allowed category and field pairs, blank values
 * and duplicate keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BIMChecker.Core.Rules
{
    /// <summary>
    /// 실제 모델의 용도·이름을 표준값으로 확정하는 이름 사전.
    /// 대량 적용 전 이 사전으로 표준 이름을 확정한다.
    /// </summary>
    public sealed class NameMapping
    {
        public string Category { get; set; } = "Rooms";
        public string Field { get; set; } = "use";
        /// <summary>모델에 실제로 들어 있는 원본 이름.</summary>
        public string Original { get; set; } = "";
        /// <summary>규칙·대조에 쓸 표준 이름.</summary>
        public string Canonical { get; set; } = "";
    }

    public static class NameDictionary
    {
        /// <summary>원본 이름의 표준 이름(없으면 원본 그대로; 비교는 대소문자 무시).</summary>
        public static string Resolve(MappingProfile profile, string category, string field, string original)
        {
            if (original == null) return null;
            // Category and field must match exactly; only the original name is compared ignoring
            // case.
            var matches = profile?.Names?.Where(n => n.Category == category && n.Field == field
                && string.Equals(n.Original, original, StringComparison.OrdinalIgnoreCase)).ToList();
            // When there is no profile, no Names list or no matching entry, the original is
            // returned unchanged.
            if (matches == null || matches.Count == 0) return original;
            var canonical = matches.Select(n => n.Canonical).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Matches whose canonical names differ only in case resolve to the first one's
            // spelling. Conflicting canonical names give null, so the name stays unresolved
            // instead of one being picked.
            return canonical.Count == 1 ? canonical[0] : null;
        }

        public static List<string> Validate(IEnumerable<NameMapping> entries)
        {
            var reasons = new List<string>();
            if (entries == null) return reasons;
            foreach (var entry in entries)
            {
                if (!ProfileEditorService.Categories.Contains(entry.Category)
                    || !new[] { "name", "use", "kind", "stair_kind" }.Contains(entry.Field))
                    reasons.Add("이름 사전의 카테고리 또는 필드가 잘못되었습니다.");
                if (string.IsNullOrWhiteSpace(entry.Original) || string.IsNullOrWhiteSpace(entry.Canonical))
                    reasons.Add("원본 이름과 표준 이름을 입력해 주세요.");
                if ((entry.Field == "use" && entry.Category != "Rooms")
                    || (entry.Field == "stair_kind" && entry.Category != "Stairs"))
                    reasons.Add("용도는 Rooms, 계단 종류는 Stairs에만 지정할 수 있습니다.");
            }
            // The key joins category, field and original with "|" and compares ignoring case, so
            // "Rooms|use|Lobby" and "rooms|USE|lobby" collide. However many duplicates exist, the
            // reason is added once.
            if (entries.GroupBy(e => e.Category + "|" + e.Field + "|" + e.Original,
                    StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
                reasons.Add("같은 카테고리·필드·원본 이름이 중복됩니다.");
            return reasons;
        }
    }
}
