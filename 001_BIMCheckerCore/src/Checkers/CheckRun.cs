/*
 * Records one check run: its identity and timing, the package, snapshot, document and profile it
 * ran against, and the results plus diagnostics and warnings it produced. Per-status counts are
 * rebuilt from Results on each access and feed a one-line summary that puts the rule count and
 * result count first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Results;

namespace BIMChecker.Core.Checkers
{
    /// <summary>체크 한 차례의 산출.</summary>
    public sealed class CheckRun
    {
        /// <summary>
        /// Local timestamp to the millisecond plus the first 8 hex characters of a GUID, so two
        /// runs started in the same millisecond still get different ids.
        /// </summary>
        public string RunId { get; set; } = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")
                                            + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public DateTime StartedAt { get; set; } = DateTime.Now;
        public DateTime FinishedAt { get; set; }
        public string PackageId { get; set; } = "";
        public string PackageContentHash { get; set; }
        public string SnapshotId { get; set; } = "";

        public DateTime BaseDate { get; set; }
        public string DocumentId { get; set; }
        public string Phase { get; set; }
        public int? ProfileVersion { get; set; }
        public string ProfileName { get; set; }
        public int ActiveRules { get; set; }
        public string EngineVersion { get; set; } = "0.4.5";
        public List<CheckResult> Results { get; set; } = new List<CheckResult>();

        /// <summary>Room diagnostics taken from the snapshot.</summary>
        public List<RoomDiagnostic> RoomDiagnostics { get; set; } = new List<RoomDiagnostic>();

        public List<string> RulesNotCoveredAtBaseDate { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Recomputed on every read, so it always matches the current Results; a status with no
        /// results has no key at all.
        /// </summary>
        public Dictionary<DisplayStatus, int> Counts => Results
            .GroupBy(r => r.Status)
            .ToDictionary(g => g.Key, g => g.Count());

        public string Summary()
        {
            var c = Counts;
            // Missing statuses read as 0, because Counts only holds keys for statuses that
            // actually occur.
            int Get(DisplayStatus s) => c.TryGetValue(s, out var v) ? v : 0;
            return string.Format("규칙 {0}건 · 결과 {1}건 — Fail {2} · Warning {3} · NoData {4} · Manual {5} · Pass {6} · 미적용 {7} · Error {8}",
                ActiveRules, Results.Count,
                Get(DisplayStatus.Fail), Get(DisplayStatus.Warning), Get(DisplayStatus.NoData),
                Get(DisplayStatus.Manual), Get(DisplayStatus.Pass), Get(DisplayStatus.NotApplicable),
                Get(DisplayStatus.Error));
        }
    }
}
