/*
 * Bundles one check run with the extracted snapshot, project context and rule package it ran
 * against, plus optional measurement records, and stores the bundle as one indented UTF-8 JSON
 * file named by run id. Save validates the cross-references, rebuilds Measurements from the
 * current contents, then writes to a uniquely named temp file and moves it into place. Load
 * deserializes the file and applies the same validation. RunComparer separately diffs the results
 * of two runs of the same document and phase. It reports only keys that fail on at least one side
 * and classifies each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Rules;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BIMChecker.Core.Results
{
    /// <summary>추출·컨텍스트·룰팩키지·검토결과를 하나의 구조로 묶는다.</summary>
    public sealed class RunArchive
    {
        /// <summary>
        /// Shared by Save and Load. Dates are written in round-trip "o" format and enums as their
        /// names.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            DateFormatString = "o",
            TypeNameHandling = TypeNameHandling.None,
            Converters = { new StringEnumConverter() }
        };
        /// <summary>
        /// Validate accepts only "1.0"; any other value makes both Save and Load throw.
        /// </summary>
        public string SchemaVersion { get; set; } = "1.0";
        public CheckRun Run { get; set; } = new CheckRun();
        public ExtractModel Snapshot { get; set; } = new ExtractModel();
        public ProjectContext Context { get; set; } = new ProjectContext();
        public RulePackage Package { get; set; } = new RulePackage();

        /// <summary>Reproducible measurement snapshots. Older archives remain loadable.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<CheckMeasurementRecord> Measurements { get; set; }

        /// <summary>
        /// Returns the full path of the written file. Measurements is replaced with a fresh build
        /// as a side effect, so any records present before the call are not kept.
        /// </summary>
        public string Save(string folder)
        {
            Validate();
            Measurements = CheckMeasurementRecord.Build(this);
            // The run id becomes the file name, so it is limited to letters, digits, underscore
            // and hyphen, which keeps path separators and dots out of it.
            if (!Regex.IsMatch(Run.RunId, "^[A-Za-z0-9_-]+$")) throw new InvalidDataException("결과 ID 형식 오류");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(Path.GetFullPath(folder), Run.RunId + ".json");
            // A random temp name keeps concurrent saves from sharing a temp file, and a failed
            // write leaves the target path untouched.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(false), 65536))
            using (var writer = new JsonTextWriter(sw)
            {
                Formatting = Settings.Formatting,
                DateFormatString = Settings.DateFormatString
            })
                JsonSerializer.Create(Settings).Serialize(writer, this);
            // File.Move throws if the target already exists, so an archive with the same run id is
            // not replaced.
            File.Move(tmp, path);
            return path;
        }

        public static RunArchive Load(string path)
        {
            // A null result, for example from a file holding only "null", becomes an error.
            var archive = JsonConvert.DeserializeObject<RunArchive>(File.ReadAllText(path, Encoding.UTF8), Settings)
                ?? throw new InvalidDataException("결과 파일 읽기 실패");
            archive.Validate();
            return archive;
        }

        private void Validate()
        {
            if (SchemaVersion != "1.0" || Run == null || Snapshot == null || Package == null || Context == null)
                throw new InvalidDataException("지원하지 않는 결과 파일");
            // The run must reference the bundled snapshot and package by id.
            if (Run.SnapshotId != Snapshot.SnapshotId || Run.PackageId != Package.PackageId)
                throw new InvalidDataException("결과·스냅샷·패키지 식별자 불일치");
            // A run with no recorded content hash skips this check. Otherwise the package must
            // hash to the recorded value, compared case-insensitively.
            if (Run.PackageContentHash != null && !string.Equals(Run.PackageContentHash, Package.ComputeChecksum(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("실행 당시 패키지 내용과 현재 패키지 해시 불일치");
            // Measurements is null in archives saved without it, and those are accepted as they
            // are.
            if (Measurements != null)
            {
                // Stored records are compared by position with a fresh rebuild, so count, order,
                // keys and hashes must all match. Each stored hash must also match its own
                // recomputed content.
                var expected = CheckMeasurementRecord.Build(this);
                if (expected.Count != Measurements.Count) throw new InvalidDataException("측정 기록 개수 불일치");
                for (int i = 0; i < expected.Count; i++)
                    if (Measurements[i] == null || expected[i].RecordKey != Measurements[i].RecordKey ||
                        expected[i].ContentHash != Measurements[i].ContentHash || Measurements[i].ContentHash != Measurements[i].ComputeContentHash())
                        throw new InvalidDataException("측정 기록 내용 불일치");
            }
        }
    }

    /// <summary>
    /// One comparison outcome for a result key. Note is set only for applicability loss or a
    /// changed run context, and is null otherwise.
    /// </summary>
    public sealed class RunChange
    {
        public string RuleId { get; set; } = "";
        public string SubjectKey { get; set; }
        public RunChangeKind Kind { get; set; }
        public string Note { get; set; }
    }

    public static class RunComparer
    {
        /// <summary>
        /// Joins rule, scope and subject with "/", URI-escaping each part so a "/" inside a value
        /// cannot make two different keys equal. A null scope or subject becomes empty.
        /// </summary>
        private static string Key(CheckResult r) => string.Join("/", new[] { r.RuleId, r.ScopeKey ?? "", r.SubjectKey ?? "" }.Select(Uri.EscapeDataString));
        /// <summary>
        /// Throws unless both runs share a non-empty document id and the same phase.
        /// </summary>
        public static List<RunChange> Compare(CheckRun before, CheckRun after)
        {
            if (string.IsNullOrEmpty(before.DocumentId) || before.DocumentId != after.DocumentId || before.Phase != after.Phase)
                throw new InvalidDataException("같은 문서·공정의 결과만 비교할 수 있습니다.");
            // Results are grouped because a key can occur more than once in a run; such duplicates
            // are classified NeedsReview below.
            var a = before.Results.GroupBy(Key).ToDictionary(g => g.Key, g => g.ToList());
            var b = after.Results.GroupBy(Key).ToDictionary(g => g.Key, g => g.ToList());
            var changes = new List<RunChange>();
            // Union visits each key that is present in either run once.
            foreach (string key in a.Keys.Union(b.Keys))
            {
                a.TryGetValue(key, out var oldList); b.TryGetValue(key, out var newList);
                var old = oldList?.FirstOrDefault();
                var now = newList?.FirstOrDefault();
                bool oldF = oldList?.Any(r => r.Status == DisplayStatus.Fail) == true;
                bool nowF = newList?.Any(r => r.Status == DisplayStatus.Fail) == true;
                // If a failing key vanished and the same rule now reports NotApplicable anywhere
                // in the new run, the rule is treated as no longer applying rather than as fixed.
                bool applicabilityLoss = oldF && now == null && after.Results.Any(r => r.RuleId == old.RuleId && r.Status == DisplayStatus.NotApplicable);
                // Keys with no failure on either side produce no change entry.
                if (oldF || nowF)
                {
                    // Any difference in package, engine, profile, base date, or this key's rule
                    // version marks the change as possibly caused by the check setup rather than
                    // by the model.
                    bool contextChanged = before.PackageId != after.PackageId || before.PackageContentHash != after.PackageContentHash ||
                        before.EngineVersion != after.EngineVersion || before.ProfileVersion != after.ProfileVersion ||
                        before.ProfileName != after.ProfileName || before.BaseDate != after.BaseDate ||
                        (old != null && now != null && old.RuleVersion != now.RuleVersion);
                    // Order matters: duplicates are checked first, then applicability loss. Fail
                    // then Pass gives Resolved, and Fail then Fail gives PersistentFailure. Fail
                    // then another status such as Manual gives NeedsReview, and Fail then absent
                    // gives NoLongerObserved. No failure before but Fail now gives NewFailure.
                    RunChangeKind kind =
                        oldList?.Count > 1 || newList?.Count > 1 ? RunChangeKind.NeedsReview :
                        applicabilityLoss ? RunChangeKind.NeedsReview :
                        oldF && now != null && now.Status == DisplayStatus.Pass ? RunChangeKind.Resolved :
                        oldF && now != null && now.Status == DisplayStatus.Fail ? RunChangeKind.PersistentFailure :
                        oldF && now != null ? RunChangeKind.NeedsReview :
                        oldF ? RunChangeKind.NoLongerObserved : RunChangeKind.NewFailure;
                    // Every union key exists on at least one side, so target is not null; the
                    // newer result's identifiers are preferred.
                    var target = now ?? old;
                    // The applicability-loss note takes precedence over the context-change note.
                    changes.Add(new RunChange
                    {
                        RuleId = target.RuleId, SubjectKey = target.SubjectKey, Kind = kind,
                        Note = applicabilityLoss ? "규칙 미적용 전환: 대상 삭제나 해결로 집계하지 않음" : contextChanged ? "규칙·계산기·프로필·기준일 변경 포함: 모델 수정에 의한 해결인지 확인" : null
                    });
                }
            }
            return changes;
        }
    }
}
