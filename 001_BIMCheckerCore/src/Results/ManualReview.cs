namespace BIMChecker.Core.Results
{
    /// <summary>
    /// The engineer's answer to a rule that is judged by engineering judgment, not by a
    /// measurement. Persisted with the assessment;
    /// the user's place comes from the immutable run lineage and assessment binding, not from
    /// asking the same person to line up a model label.
    /// </summary>
    public enum ManualReviewConclusion
    {
        /// <summary>
        /// This is the engineer's conclusion and is stored with the assessment, not derived from
        /// measurements.
        /// </summary>
        Satisfied,
        NotSatisfied,
        NeedsFollowup
    }

    /// <summary>
    /// How a shared target moved between two recorded runs. Producing this requires both
    /// runs, so it is a fact about the comparison: before the
    /// second recorded run there is nothing to compare and no change has occurred.
    /// </summary>
    public enum RunChangeKind
    {
        /// <summary>
        /// Each value needs two recorded runs. A first run produces none of them.
        /// </summary>
        NewFailure,
        Resolved,
        PersistentFailure,
        NeedsReview,
        /// <summary>
        /// Marks a target that is absent from the later of the two runs.
        /// </summary>
        NoLongerObserved
    }
}
