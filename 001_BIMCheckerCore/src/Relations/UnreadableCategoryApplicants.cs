/*
 * Keeps completeness records keyed by scope, category and optional domain, and decides from one
 * record plus the extracted model whether a category counts as Complete, Incomplete or Unknown.
 * Get narrows the entries, requires exactly one Complete entry with evidence, and then lets the
 * model's extracted categories, room diagnostics, link loading and general diagnostics downgrade
 * the answer. The two relation classes are plain records with no logic.
 */
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;

namespace BIMChecker.Core.Relations
{
    public sealed class CompletenessEntry
    {
        public string Domain { get; set; }
        public CompletenessState State { get; set; }
        public string Evidence { get; set; }
        public string Source { get; set; }
        public string ScopeKey { get; set; } = "project";
        public string Category { get; set; } = "";
    }

    public sealed class CompletenessRegistry
    {
        public List<CompletenessEntry> Entries { get; set; } = new List<CompletenessEntry>();

        /// <summary>
        /// A Complete result needs exactly one matching entry, marked Complete, with non-blank
        /// evidence, and a model with no blocking diagnostics. Zero or several matches give
        /// Unknown, unless the first match is Incomplete. With two entries whose first is
        /// Incomplete, the result is Incomplete. With two entries whose first is Complete, the
        /// result is Unknown.
        /// </summary>
        public CompletenessState Get(string scope, string category, ExtractModel model, string domain = null)
        {
            var matches = Entries.Where(e => e.ScopeKey == scope && e.Category == category).ToList();
            var forDomain = string.IsNullOrWhiteSpace(domain)
                ? new List<CompletenessEntry>()
                : matches.Where(e => e.Domain == domain).ToList();
            // Domain-specific entries win; otherwise only entries with a blank Domain count. For
            // example, domain "HVAC" with no "HVAC" entry falls back to the domain-less entries,
            // never to entries of another domain.
            matches = forDomain.Count > 0 ? forDomain : matches.Where(e => string.IsNullOrWhiteSpace(e.Domain)).ToList();

            if (matches.Count != 1 || matches[0].State != CompletenessState.Complete)
                return matches.FirstOrDefault()?.State == CompletenessState.Incomplete
                    ? CompletenessState.Incomplete
                    : CompletenessState.Unknown;
            if (string.IsNullOrWhiteSpace(matches[0].Evidence)) return CompletenessState.Unknown;
            // A null ExtractedCategories list skips this check; a non-null list that lacks the
            // category downgrades the result.
            if (model.Project.ExtractedCategories != null && !model.Project.ExtractedCategories.Contains(category))
                return CompletenessState.Incomplete;
            // Only for "Rooms": any room diagnostic other than PhaseExcluded or NonPrimaryOption
            // makes the result Incomplete.
            if (category == "Rooms" && model.RoomDiagnostics.Any(d => d.Code != "PhaseExcluded" && d.Code != "NonPrimaryOption"))
                return CompletenessState.Incomplete;
            // Every link must be loaded (LinkCount equal to LinkLoaded) and the model must have no
            // diagnostics at all.
            return model.Project.LinkCount == model.Project.LinkLoaded && model.Diagnostics.Count <= 0
                ? CompletenessState.Complete
                : CompletenessState.Incomplete;
        }
    }

    public sealed class DeviceServiceRelation
    {
        public string DeviceKey { get; set; } = "";
        public string RoomKey { get; set; } = "";
        public string Evidence { get; set; } = "";
        public bool Confirmed { get; set; }
    }

    public sealed class DeviceServiceCoverage
    {
        public string RoomKey { get; set; } = "";
        public string Kind { get; set; } = "";
        public bool Complete { get; set; }
        public string Evidence { get; set; } = "";
    }

}
