/*
 * Records manual review verdicts for results in a saved run archive, writing each as its own UTF-8
 * JSON file in a folder named after the archive's full path plus ".reviews". Append loads the
 * archive and builds a record from the target result, trimming the reviewer and evidence and
 * deduplicating the checklist. It validates the record, then writes it under its GUID. Load reads
 * every record in that folder back and orders them by review time. Both paths run the same
 * Validate against the archive as loaded at that moment, so a record stays readable only while its
 * run, snapshot, package checksum and targeted manual result still match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
namespace BIMChecker.Core.Results
{
    /// <summary>Independent UTF-8 review file. Existing measurement archives are never modified.</summary>
    public static class ManualReviewStore
    {
        /// <summary>
        /// Enums are written as their names and no type metadata is written or read, so Append and
        /// Load exchange plain JSON.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            TypeNameHandling = TypeNameHandling.None,
            Converters = { new StringEnumConverter() }
        };
        /// <summary>
        /// Returns the full path of the new review file. Blank checklist entries are dropped, so a
        /// checklist with only blank entries fails validation.
        /// </summary>
        public static string Append(string archivePath, CheckResult target, string reviewer, string evidence, IEnumerable<string> checklist,ManualReviewConclusion conclusion)
        {
            var archive = RunArchive.Load(archivePath);
            // Distinct runs after Trim, so entries that differ only in surrounding spaces merge.
            // Example: [" A ", "A", ""] becomes ["A"].
            var rec = new ManualReviewRecord
            {
                Id = Guid.NewGuid().ToString("N"), RunId = archive.Run.RunId, SnapshotId = archive.Run.SnapshotId,
                PackageHash = archive.Package.ComputeChecksum(), RuleId = target.RuleId, RuleVersion = target.RuleVersion,
                SubjectKey = target.SubjectKey, ScopeKey = target.ScopeKey, Reviewer = (reviewer ?? "").Trim(), Evidence = (evidence ?? "").Trim(),
                Checklist = checklist.Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList(),
                Conclusion = conclusion,
                ReviewedAtUtc = DateTimeOffset.UtcNow
            };
            // Validation runs before any directory or file is created, so a rejected record leaves
            // nothing on disk.
            Validate(archive, rec);
            string folder = Path.GetFullPath(archivePath) + ".reviews"; Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, rec.Id + ".json");
            // CreateNew throws if a file with this name already exists instead of overwriting an
            // earlier review.
            using (var fs = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(fs, new UTF8Encoding(false)))
                writer.Write(JsonConvert.SerializeObject(rec, Settings));
            return file;
        }
        public static List<ManualReviewRecord> Load(string archivePath)
        {
            var archive = RunArchive.Load(archivePath);
            string folder = Path.GetFullPath(archivePath) + ".reviews";
            var list = new List<ManualReviewRecord>();
            // A missing review folder means there are no reviews, not an error.
            if (!Directory.Exists(folder)) return list;
            foreach (string f in Directory.GetFiles(folder, "*.json"))
            {
                var rec = JsonConvert.DeserializeObject<ManualReviewRecord>(File.ReadAllText(f), Settings)
                    ?? throw new InvalidDataException("수동 검토 기록을 읽을 수 없습니다.");
                // One invalid or stale record makes the whole load throw; it is not skipped.
                Validate(archive, rec);
                // The file name must equal the record's Id, which ties the content to the name
                // Append gave it.
                if (Path.GetFileNameWithoutExtension(f) != rec.Id) throw new InvalidDataException("수동 검토 기록 ID 불일치");
                list.Add(rec);
            }
            // The directory listing order is not relied on; records with the same timestamp fall
            // back to Id for a stable order.
            return list.OrderBy(r => r.ReviewedAtUtc).ThenBy(r => r.Id).ToList();
        }
        private static void Validate(RunArchive archive, ManualReviewRecord record)
        {
            // The target is found by rule id, rule version, subject key and scope key together.
            var targets = archive.Run.Results.Where(r => r.RuleId == record.RuleId && r.RuleVersion == record.RuleVersion &&
                r.SubjectKey == record.SubjectKey && r.ScopeKey == record.ScopeKey).ToList();
            // Schema must equal the fixed identifier, Id must be in 32-hex-digit GUID "N" form,
            // and exactly one matching result with Manual status must exist in this run.
            if (record.Schema != "bimchecker-manual-review-1" || !Guid.TryParseExact(record.Id, "N", out _) || record.RunId != archive.Run.RunId ||
                record.SnapshotId != archive.Run.SnapshotId || record.PackageHash != archive.Package.ComputeChecksum() ||
                targets.Count != 1 || targets[0].Status !=DisplayStatus.Manual)
                throw new InvalidDataException("해당 실행의 수동 검토 항목과 기록이 일치하지 않습니다.");
            // Bounds: reviewer 1 to 200 characters, evidence up to 20000, and 1 to 100 checklist
            // entries of at most 2000 characters each. The conclusion must be a defined enum value
            // and the timestamp must not be default. Load checks these again, so an edited file
            // that breaks them is rejected.
            if (string.IsNullOrWhiteSpace(record.Reviewer) || record.Reviewer.Length > 200 ||
                string.IsNullOrWhiteSpace(record.Evidence) || record.Evidence.Length > 20000 || record.Checklist == null ||
                record.Checklist.Count == 0 || record.Checklist.Count > 100 ||
                record.Checklist.Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 2000) ||
                !Enum.IsDefined(typeof(ManualReviewConclusion), record.Conclusion) ||
                record.ReviewedAtUtc == default(DateTimeOffset))
                throw new InvalidDataException("확인자, 근거, 확인한 체크리스트와 유효한 결론이 필요합니다.");
        }
    }
}
