/*
 * Keeps a project's context as JSON in an extensible-storage entity on Project Information and
 * mirrors it to a JSON file in a projects folder under the rules root. Load tries the entity
 * first, then the file, then a new default context, logging failures rather than throwing. Every
 * loaded context has the per-document opening percent from the add-in settings applied over it.
 * Save writes both copies inside its own transaction, while WriteEntity writes only the entity for
 * callers that already hold a transaction.
 */
using System;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using BIMChecker.Core.Rules;

namespace BIMChecker.Revit.Storage
{
    /// <summary>
    /// 프로젝트 조건을 Project Information의 확장 데이터 스토리지에 두고,
    /// 같은 내용을 외부 JSON 파일로도 백업한다.
    /// </summary>
    internal static class ProjectContextStore
    {
        /// <summary>
        /// The fixed GUID identifies the schema across sessions, so entities written earlier can be
        /// read back only while it stays the same.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("5b7e2c1a-9d34-4f6e-8a21-7c3d0e9f1b42");
        private const string FieldJson = "Json";
        private const string SchemaName = "BrirerenBIMCheckerProjectContext";

        private static Schema GetOrCreateSchema()
        {
            // The schema already registered in the session is reused, and a new one is built only
            // when none exists.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema != null) return schema;

            var builder = new SchemaBuilder(SchemaGuid);
            // Public read and write access lets any add-in read or overwrite this entity.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetSchemaName(SchemaName);
            builder.SetVendorId("EVVENIA");
            builder.SetDocumentation("JalmeVik 프로젝트 조건 (JSON)");
            builder.AddSimpleField(FieldJson, typeof(string));
            return builder.Finish();
        }

        // 백업 파일 이름은 문서 경로(없으면 제목)의 해시와 제목으로 정해,
        // 제목이 같은 서로 다른 모델이 같은 백업을 읽지 않게 한다.
        private static string BackupPath(Document doc)
        {
            var docPath = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
            using var sha = System.Security.Cryptography.SHA1.Create();
            // Lowercasing makes the hash ignore path case; the 20-byte SHA-1 becomes 40 hex
            // characters after the dashes are removed, and the first 12 are kept.
            var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(docPath.ToLowerInvariant()))).Replace("-", "").Substring(0, 12);
            var dir = Path.Combine(RulePackageLocator.RootFolder, "projects");
            // The folder is created on every call, so Load also creates it even when no backup
            // exists.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Sanitize(doc.Title) + "_" + hash + ".json");
        }

        private static string Sanitize(string s)
        {
            // Each character that is invalid in a file name becomes an underscore, so a title such
            // as "A:B" becomes "A_B".
            foreach (var ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '_');
            return s;
        }

        public static ProjectContext Load(Document doc)
        {
            try
            {
                var schema = Schema.Lookup(SchemaGuid);
                if (schema != null)
                {
                    var entity = doc.ProjectInformation.GetEntity(schema);
                    // The entity is invalid when Project Information carries no entity of this
                    // schema, and the code then falls through to the backup.
                    if (entity.IsValid())
                    {
                        var json = entity.Get<string>(FieldJson);
                        // Blank JSON is treated as absent, so the backup file is tried next.
                        if (!string.IsNullOrWhiteSpace(json))
                            return WithOpeningPercent(doc, ProjectContext.FromJson(json));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("ProjectContextStore.Load(storage): " + ex.Message);
            }

            try
            {
                var backup = BackupPath(doc);
                if (File.Exists(backup))
                    return WithOpeningPercent(doc, ProjectContext.FromJson(File.ReadAllText(backup, Encoding.UTF8)));
            }
            catch (Exception ex)
            {
                Log.Warn("ProjectContextStore.Load(backup): " + ex.Message);
            }

            // When both sources are missing or fail, a fresh default context is returned, with the
            // opening percent still applied.
            return WithOpeningPercent(doc, new ProjectContext());
        }

        private static ProjectContext WithOpeningPercent(Document doc, ProjectContext context)
        {
            // An opening percent configured for this document path always overrides the stored
            // default, and the room inputs are created first when they are null.
            var opening = AddinSettings.Load().OpeningPercent(doc.PathName);
            if (opening.HasValue)
            {
                context.RoomLegalInputs ??= new Core.Relations.RoomLegalInputConfiguration();
                context.RoomLegalInputs.DefaultOpenablePercent = opening.Value;
            }
            return context;
        }

        /// <summary>
        /// 호출자가 연 트랜잭션 안에서 엔티티만 쓴다. 외부 파일 백업은 하지 않는다.
        /// </summary>
        internal static void WriteEntity(Document doc, ProjectContext ctx)
        {
            // SavedAt is set on the caller's object, so the new timestamp is also written into the
            // stored JSON.
            ctx.SavedAt = DateTime.Now;
            var schema = GetOrCreateSchema();
            var entity = new Entity(schema);
            entity.Set(FieldJson, ctx.ToJson());
            // SetEntity replaces any earlier entity of this schema and must run inside the
            // caller's open transaction.
            doc.ProjectInformation.SetEntity(entity);
        }

        /// <returns>확장 데이터 스토리지 기록 성공 여부(외부 파일 백업은 항상 쓴다)</returns>
        public static bool Save(Document doc, ProjectContext ctx)
        {
            ctx.SavedAt = DateTime.Now;
            var json = ctx.ToJson();
            var storageOk = false;

            try
            {
                // Save opens and commits its own transaction, unlike WriteEntity.
                using var tr = new Transaction(doc, "JalmeVik 프로젝트 조건 저장");
                tr.Start();
                var schema = GetOrCreateSchema();
                var entity = new Entity(schema);
                entity.Set(FieldJson, json);
                doc.ProjectInformation.SetEntity(entity);
                // storageOk becomes true only when the commit reports Committed; an exception
                // leaves it false.
                storageOk = tr.Commit() == TransactionStatus.Committed;
            }
            catch (Exception ex)
            {
                Log.Warn("ProjectContextStore.Save(storage): " + ex.Message);
            }

            try
            {
                var path = BackupPath(doc);
                // The backup is written even when the storage write failed, in UTF-8 without a
                // byte-order mark, and its outcome does not affect the return value.
                File.WriteAllText(path, json, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Log.Warn("ProjectContextStore.Save(backup): " + ex.Message);
            }

            return storageOk;
        }
    }
}
