/*
 * Plain data record of one human review decision. It carries the run id, snapshot id, package
 * hash, rule id and version, and subject and scope keys, so the conclusion can be matched to one
 * exact result. Schema defaults to a fixed format identifier; no validation happens here.
 */
using System;
using System.Collections.Generic;

namespace BIMChecker.Core.Results
{
    /// <summary>
    /// Human review decision, bound to one exact run/result context.
    /// </summary>
    public sealed class ManualReviewRecord
    {
        public string Schema { get; set; } = "bimchecker-manual-review-1";
        public string Id { get; set; } = "";
        public string RunId { get; set; } = "";
        public string SnapshotId { get; set; } = "";
        public string PackageHash { get; set; } = "";
        public string RuleId { get; set; } = "";
        public int RuleVersion { get; set; }
        public string SubjectKey { get; set; }
        public string ScopeKey { get; set; }
        public string Reviewer { get; set; } = "";
        public ManualReviewConclusion Conclusion { get; set; }
        public string Evidence { get; set; } = "";
        public List<string> Checklist { get; set; } = new List<string>();
        public DateTimeOffset ReviewedAtUtc { get; set; }
    }
}
