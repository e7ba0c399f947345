/*
 * Stores a rule package as SQLite in two tables. One row per top-level property of the package's
 * serialized JSON goes into package_property. Every element of an array property goes into
 * package_item under its ordinal. Save writes to a temporary file in one transaction and reloads
 * it as a check before replacing the target. Load rebuilds the JSON object in stored order and
 * hands it to RulePackage.Parse. ParseBytes and Migrate route JSON or SQLite content through these
 * same paths.
 */
using System;
using System.IO;
using BIMChecker.Core.Measures;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Rules
{
    /// <summary>
    /// SQLite application-file-format package. Exact scalar properties and ordered arrays
    /// make save/load deterministic; a corrupt database cannot partially update an existing file.
    /// </summary>
    public static class SqliteRulePackage
    {
        /// <summary>
        /// Decided by file extension alone, ignoring case; the file content is not inspected.
        /// </summary>
        public static bool IsDatabase(string path) => path.EndsWith(".db", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase);
        private static SqliteConnection Open(string path, bool readOnly)
        {
            // Pooling is disabled so disposing the connection closes the file, which the later
            // File.Replace, Move and Delete calls on it depend on.
            SQLitePCL.Batteries_V2.Init();
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString());
            connection.Open();
            return connection;
        }
        public static void Save(RulePackage package, string path)
        {
            var full = Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(full));
            // The temporary file sits next to the target with a unique name, so an existing target
            // is untouched until the final replace.
            var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var c = Open(temp, false)) using (var tx = c.BeginTransaction())
                {
                    // user_version 1 is the only format version Load accepts.
                    using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "PRAGMA user_version=1; CREATE TABLE package_property (name TEXT PRIMARY KEY, kind TEXT NOT NULL, value TEXT); CREATE TABLE package_item (collection TEXT NOT NULL REFERENCES package_property(name), ordinal INTEGER NOT NULL, value TEXT NOT NULL, PRIMARY KEY(collection, ordinal));"; cmd.ExecuteNonQuery(); }
                    foreach (var p in JObject.Parse(JsonConvert.SerializeObject(package, RulePackage.SerializerSettings)).Properties())
                    {
                        // Array properties store a NULL value and put their elements in
                        // package_item; everything else is stored as compact JSON text.
                        using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "INSERT INTO package_property VALUES ($name,$kind,$value)"; cmd.Parameters.AddWithValue("$name", p.Name); cmd.Parameters.AddWithValue("$kind", p.Value is JArray ? "array" : "value"); cmd.Parameters.AddWithValue("$value", p.Value is JArray ? (object)DBNull.Value : p.Value.ToString(Formatting.None)); cmd.ExecuteNonQuery(); }
                        // Ordinals run from 0 to Count-1 with no gaps, which is the sequence Load
                        // requires.
                        if (p.Value is JArray arr) for (var i = 0; i < arr.Count; i++) using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "INSERT INTO package_item VALUES ($name,$ordinal,$value)"; cmd.Parameters.AddWithValue("$name", p.Name); cmd.Parameters.AddWithValue("$ordinal", i); cmd.Parameters.AddWithValue("$value", arr[i].ToString(Formatting.None)); cmd.ExecuteNonQuery(); }
                    }
                    tx.Commit();
                }
                // Reloading with verification before touching the target means a file that cannot
                // be read back throws. The finally block then deletes the temporary file, and any
                // existing package stays as it was.
                Load(temp);
                // Replace is used over an existing file, with no backup kept, and Move when there
                // is no target yet.
                if (File.Exists(full)) File.Replace(temp, full, null); else File.Move(temp, full);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static RulePackage Load(string path, bool verify = true)
        {
            // Opened read-only. Both queries run in one transaction, so they read a consistent
            // state of the file.
            using (var c = Open(path, true)) using (var tx = c.BeginTransaction())
            {
                var o = new JObject();
                // The rowid order restores the insertion order of properties. Array properties
                // start empty and are filled below; any kind other than array or value throws.
                using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "PRAGMA user_version"; if (Convert.ToInt32(cmd.ExecuteScalar()) != 1) throw new InvalidDataException("지원하지 않는 SQLite 패키지 버전입니다."); cmd.CommandText = "SELECT name,kind,value FROM package_property ORDER BY rowid"; using (var r = cmd.ExecuteReader()) while (r.Read()) { if (r.GetString(1) == "array") o.Add(r.GetString(0), new JArray()); else if (r.GetString(1) == "value") o.Add(r.GetString(0), JToken.Parse(r.GetString(2))); else throw new InvalidDataException("SQLite 패키지 항목 종류가 잘못되었습니다."); } }
                // Each row's ordinal must equal the array's current length. This means a gap, a
                // duplicate, a non-zero start, or an item whose collection is not an array
                // property throws. For example, ordinals 0, 1, 3 fail at 3 because the array then
                // holds 2 items.
                using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT collection,ordinal,value FROM package_item ORDER BY collection,ordinal"; using (var r = cmd.ExecuteReader()) while (r.Read()) { var arr = o[r.GetString(0)] as JArray; if (arr == null || r.GetInt32(1) != arr.Count) throw new InvalidDataException("SQLite 패키지 항목 순서가 손상되었습니다."); arr.Add(JToken.Parse(r.GetString(2))); } }
                return RulePackage.Parse(o.ToString(Formatting.None), verify);
            }
        }
        internal static RulePackage ParseBytes(byte[] bytes, string path)
        {
            // Non-database content is decoded as UTF-8 with a leading byte-order mark stripped,
            // then parsed as JSON.
            if (!IsDatabase(path)) return RulePackage.Parse(System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            // SQLite needs a file to open, so the bytes go to a uniquely named file in the temp
            // folder, which is deleted whether or not Load succeeds.
            var temp = Path.Combine(Path.GetTempPath(), "bim-package-" + Guid.NewGuid().ToString("N") + ".db");
            try { File.WriteAllBytes(temp, bytes); return Load(temp); } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static string Migrate(string source, string destination)
        {
            if (!IsDatabase(destination)) throw new InvalidDataException("대상은 .db 또는 .sqlite 파일이어야 합니다.");
            // A source that has a signature file next to it is refused rather than converted.
            if (File.Exists(PackageSignature.SignaturePathFor(source))) throw new InvalidDataException("서명된 JSON은 발행자가 SQLite로 다시 발행하고 서명해야 합니다.");
            var package = RulePackage.Load(source);
            // An existing destination is accepted only if its checksum equals the source's. In
            // that case nothing is written, so running Migrate twice leaves the file alone on the
            // second call.
            if (File.Exists(destination) && RulePackage.Load(destination).Checksum != package.Checksum) throw new InvalidDataException("다른 내용의 SQLite 패키지가 이미 있습니다.");
            if (!File.Exists(destination)) package.Save(destination);
            return destination;
        }
    }
}
