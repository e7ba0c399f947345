using BIMChecker.Core.Extract;
using System.Linq;

namespace BIMChecker.Core.Spatial
{
    public enum InputRequirement { Required, Supporting }

    /// <summary>Whether a rule's inputs were extracted for a run (input status axis).
    /// Evidence of completeness only comes from this
    /// categorized extraction; never inferred from a guide-list query.</summary>
    public enum InputState { NotExtracted, Partial, Complete }

    public enum Relevance { Included, Excluded, Unknown }

    /// <summary>
    /// Conflict is kept apart from Unknown, so that disagreeing sources are not read as absent
    /// ones.
    /// </summary>
    public enum FireStatus { Unknown, Confirmed, Negated, Conflict }

    public enum PenetrationStatus { Candidate, Confirmed, AttributeMissing, Conflict, RatingUnverified }

    /// <summary>
    /// Empty, meaning no value, differs from Unrecognized, meaning a value that matches no known
    /// rating.
    /// </summary>
    public enum RatingClass { Empty, Negated, Positive, Unrecognized }
}
