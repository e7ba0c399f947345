/*
 * Turns a run archive into one measurement record per result that has a measurement. It first
 * checks that the run, snapshot and package all belong together. Each record then gets a copy of
 * the measurement and the package checksum. It also gets a key hashed from run id, result index,
 * rule id and version. A content hash over a key-sorted JSON form of its fields is computed last,
 * after RecordKey, because the key is part of the hashed content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BIMChecker.Core.Measures;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Results
{
    /// <summary>
    /// Structured projection of a result's measurement. Each record repeats the run/snapshot/package bindings
    /// and carries its own deterministic key and content hash.
    /// </summary>
    public sealed class CheckMeasurementRecord
    {
        public string RecordKey { get; set; } = "";
        public string RunId { get; set; } = "";
        public int ResultIndex { get; set; }
        public string RuleId { get; set; } = "";
        public int RuleVersion { get; set; }
        public string SnapshotId { get; set; } = "";
        public string PackageHash { get; set; } = "";
        public string ContentHash { get; set; } = "";
        public Measurement Measurement { get; set; } = new Measurement();

        public static List<CheckMeasurementRecord> Build(RunArchive archive)
        {
            var packageHash = archive.Package.ComputeChecksum();
            // The package checksum is compared only when the run stored one; a null stored hash
            // skips that check. The comparison ignores case, so upper- and lower-case hex both
            // match.
            if (archive.Run.SnapshotId != archive.Snapshot.SnapshotId || archive.Run.PackageId != archive.Package.PackageId || (archive.Run.PackageContentHash != null && !string.Equals(packageHash, archive.Run.PackageContentHash, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("측정 기록의 실행·스냅샷·패키지 불일치");
            var result = new List<CheckMeasurementRecord>();
            for (var i = 0; i < archive.Run.Results.Count; i++)
            {
                // Skipped rows still advance i, so ResultIndex keeps pointing at the original row.
                // For example, if only results 0 and 2 have measurements, the records carry
                // indices 0 and 2.
                var row = archive.Run.Results[i]; if (row.Measurement == null) continue;
                // A measurement with no snapshot id is accepted; only a different, non-null id is
                // rejected.
                if (row.Measurement.SnapshotId != null && row.Measurement.SnapshotId != archive.Run.SnapshotId) throw new InvalidDataException("측정값이 다른 스냅샷을 참조합니다.");
                // The JSON round trip gives the record its own Measurement object, separate from
                // the one on the run row.
                var r = new CheckMeasurementRecord { RunId = archive.Run.RunId, ResultIndex = i, RuleId = row.RuleId, RuleVersion = row.RuleVersion, SnapshotId = archive.Run.SnapshotId, PackageHash = packageHash, Measurement = JsonConvert.DeserializeObject<Measurement>(JsonConvert.SerializeObject(row.Measurement)) };
                r.RecordKey = Hash(JsonConvert.SerializeObject(new object[] { r.RunId, i, r.RuleId, r.RuleVersion })); r.ContentHash = r.ComputeContentHash(); result.Add(r);
            }
            return result;
        }
        /// <summary>
        /// ContentHash is left out of its own input. Sorting keys makes the hash independent of
        /// property order.
        /// </summary>
        public string ComputeContentHash() => Hash(Canonical(JObject.FromObject(new { RecordKey, RunId, ResultIndex, RuleId, RuleVersion, SnapshotId, PackageHash, Measurement })).ToString(Formatting.None));
        private static JToken Canonical(JToken token)
        {
            // Object keys are ordered with ordinal comparison, but array element order is kept, so
            // reordering an array changes the hash.
            if (token is JObject o) return new JObject(o.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => new JProperty(p.Name, Canonical(p.Value))));
            if (token is JArray a) return new JArray(a.Select(Canonical));
            return token.DeepClone();
        }
        /// <summary>
        /// Produces the SHA-256 of the UTF-8 bytes as 64 lower-case hex characters without
        /// separators.
        /// </summary>
        private static string Hash(string value) { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant(); }
    }
}
