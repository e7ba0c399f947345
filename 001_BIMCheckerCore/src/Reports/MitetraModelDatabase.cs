/*
 * Creates, checks, stores and reloads a bundle of model snapshot, project context, measurements,
 * profile and a manifest. Create deep-copies the snapshot and fills the manifest. Save writes each
 * part as JSON with a SHA-256 into one SQLite table in a temporary file, then reloads it with Load
 * before swapping it into place. Load rejects oversized files, the wrong user_version, unknown,
 * duplicate or tampered rows and missing parts, then runs Validate. BindVisualFiles goes through
 * Load and Save to record display files in the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Rules;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BIMChecker.Core.Reports;
/// <summary>표시용 GLB와 함께 .glz에 들어가는 로컬 모델·측정 자료 DB.</summary>
public sealed class MitetraModelData { public JObject Manifest { get; set; }=new(); public ExtractModel Snapshot { get; set; }=new(); public ProjectContext Context { get; set; }=new(); public JArray Measurements { get; set; }=new(); public MappingProfile Profile { get; set; } }
public static class MitetraModelDatabase
{
    /// <summary>
    /// Validate requires this exact Schema string in the manifest "schema" field.
    /// </summary>
    public const string Schema="garnevia-bim-model-1", EntryName="bimcheck/model.db";
    /// <summary>
    /// 256 MiB, which is 268,435,456 bytes; Load rejects anything larger before opening it.
    /// </summary>
    public const long MaximumBytes=256L*1024*1024;
    /// <summary>
    /// Names is the fixed order of the payload rows and must line up with the values array in Save.
    /// Settings writes no type names and keeps date strings unparsed.
    /// </summary>
    static readonly string[] Names={"manifest","snapshot","context","measurements","profile"}; static readonly JsonSerializerSettings Settings=new(){TypeNameHandling=TypeNameHandling.None,DateParseHandling=DateParseHandling.None,FloatParseHandling=FloatParseHandling.Double};
    /// <summary>
    /// Returns the 64-character lowercase hex SHA-256; BitConverter's "AB-01-…" output becomes
    /// "ab01…".
    /// </summary>
    public static string Hash(byte[] bytes){using var h=SHA256.Create();return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Hashes the file as a stream instead of reading it whole into memory.
    /// </summary>
    public static string FileHash(string path){using var h=SHA256.Create();using var f=File.OpenRead(path);return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
    public static MitetraModelData Create(ExtractModel snapshot,ProjectContext context,string modelGuid)
    {
        // 원본 스냅샷과 분리되도록 JSON 직렬화로 깊은 복사한다.
        var canonical=JsonConvert.SerializeObject(snapshot);
        // The manifest fixes units, review_state "captured" and legal_verdict false, and copies
        // the snapshot's ids, phase and room, door and window counts. visual_files starts empty
        // until BindVisualFiles fills it.
        var data=new MitetraModelData{Snapshot=JsonConvert.DeserializeObject<ExtractModel>(canonical,Settings),Context=context.Clone(),Manifest=new JObject{["schema"]=Schema,["model_guid"]=modelGuid,["document_id"]=snapshot.Project.DocumentId,["snapshot_id"]=snapshot.SnapshotId,["captured_at"]=snapshot.CapturedAt.ToString("o"),["phase"]=snapshot.Project.Phase,["length_unit"]="m",["area_unit"]="m2",["ratio_unit"]="0-1",["coordinate_system"]="revit-host-internal-m-z-up",["scope"]="project-phase-primary-loaded-links",["review_state"]="captured",["legal_verdict"]=false,["room_count"]=snapshot.Rooms.Count,["door_count"]=snapshot.Doors.Count,["window_count"]=snapshot.Windows.Count,["visual_files"]=new JArray(),["diagnostics"]=new JArray(snapshot.Diagnostics)}};
        data.Snapshot.Project.Path=null; // 숨겨진 데이터베이스에 로컬 PC의 절대 경로·사용자명을 남기지 않는다.
        // Validating here makes a context whose phase differs from the snapshot fail at creation
        // instead of at save.
        Validate(data);return data;
    }
    public static void Validate(MitetraModelData data)
    {
        var m=data.Manifest??throw new InvalidDataException("검토 데이터 매니페스트가 없습니다.");
        // A missing manifest field casts to null, so it fails these comparisons just like a wrong
        // value.
        if((string)m["schema"]!=Schema||(string)m["length_unit"]!="m"||(string)m["area_unit"]!="m2"||(string)m["ratio_unit"]!="0-1")throw new InvalidDataException("지원하지 않는 검토용 모델 DB 형식 또는 단위입니다.");
        // The phase must agree across manifest, snapshot and context. Profile is not checked, and
        // Create leaves it null.
        if(data.Snapshot==null||data.Context==null||data.Measurements==null||data.Snapshot.Project==null||data.Snapshot.SchemaVersion!="1.0"||string.IsNullOrWhiteSpace(data.Snapshot.Project.DocumentId)||string.IsNullOrWhiteSpace(data.Snapshot.SnapshotId)||(string)m["snapshot_id"]!=data.Snapshot.SnapshotId||(string)m["document_id"]!=data.Snapshot.Project.DocumentId||(string)m["phase"]!=data.Snapshot.Project.Phase||data.Context.PhaseName!=data.Snapshot.Project.Phase)throw new InvalidDataException("검토 데이터의 문서·스냅샷·공정이 일치하지 않습니다.");
        if((string)m["review_state"]!="captured"&&(string)m["review_state"]!="needs_recheck")throw new InvalidDataException("검토 데이터 상태가 잘못되었습니다.");
        // A missing legal_verdict counts as true and is rejected, so only an explicit false
        // passes.
        if((m["legal_verdict"]?.Value<bool>()??true))throw new InvalidDataException("내보낸 측정 자료를 법규 적합 판정으로 표시할 수 없습니다.");
    }
    static SqliteConnection Open(string path,bool readOnly)
    {
        SQLitePCL.Batteries_V2.Init();
        // Pooling is off so disposing the connection releases the file, which the later replace,
        // move and delete rely on.
        var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(path),Pooling=false,Mode=readOnly?SqliteOpenMode.ReadOnly:SqliteOpenMode.ReadWriteCreate}.ToString());connection.Open();return connection;
    }
    public static void Save(MitetraModelData data,string path)
    {
        Validate(data);var destination=Path.GetFullPath(path);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The temporary file sits beside the destination, for example model.db.<32 hex>.tmp, so
        // the final replace or move stays in one directory.
        string temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
        // 만들기와 다시 쓰기가 같은 직렬화 경계를 사용하도록 항목명-값을 묶어 둔다.
        var values=new object[]{data.Manifest,data.Snapshot,data.Context,data.Measurements,data.Profile};
        try{
            using(var c=Open(temporary,false)){
                using var transaction=c.BeginTransaction();
                using(var command=c.CreateCommand()){
                    // user_version 1 is the value Load requires.
                    command.Transaction=transaction;command.CommandText="PRAGMA user_version=1; CREATE TABLE model_payload (name TEXT PRIMARY KEY NOT NULL, json TEXT NOT NULL, sha256 TEXT NOT NULL);";command.ExecuteNonQuery();
                    command.CommandText="INSERT INTO model_payload VALUES ($name,$json,$hash)";
                    // The hash is taken over the UTF-8 bytes of the exact JSON stored, which is
                    // what Load recomputes.
                    for(int i=0;i<Names.Length;i++){var json=JsonConvert.SerializeObject(values[i],Settings);command.Parameters.Clear();command.Parameters.AddWithValue("$name",Names[i]);command.Parameters.AddWithValue("$json",json);command.Parameters.AddWithValue("$hash",Hash(Encoding.UTF8.GetBytes(json)));command.ExecuteNonQuery();}
                }
                transaction.Commit();
            }
            // Reloading the temporary file first means a corrupt or invalid write throws before
            // the destination is touched. The finally block then removes any leftover temporary
            // file.
            Load(temporary);if(File.Exists(destination))File.Replace(temporary,destination,null);else File.Move(temporary,destination);
        }finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    public static MitetraModelData Load(string path)
    {
        var info=new FileInfo(path); if(info.Length>MaximumBytes)throw new InvalidDataException("검토용 모델 DB 크기 한도를 초과했습니다.");
        var payloads=new Dictionary<string,string>(StringComparer.Ordinal);
        using(var c=Open(path,true))
        using(var command=c.CreateCommand()){
            command.CommandText="PRAGMA user_version";if(Convert.ToInt32(command.ExecuteScalar())!=1)throw new InvalidDataException("지원하지 않는 모델 DB 버전입니다.");
            command.CommandText="SELECT name,json,sha256 FROM model_payload";using var r=command.ExecuteReader();
            // Any unknown name, repeated name or hash mismatch rejects the whole file.
            while(r.Read()){var name=r.GetString(0);var json=r.GetString(1);if(!Names.Contains(name)||payloads.ContainsKey(name)||Hash(Encoding.UTF8.GetBytes(json))!=r.GetString(2))throw new InvalidDataException("검토 데이터 항목 또는 체크섬이 잘못되었습니다.");payloads.Add(name,json);}
        }
        // Unknown and duplicate names are already refused, so a count of five means every part is
        // present.
        if(payloads.Count!=Names.Length)throw new InvalidDataException("검토 데이터 필수 항목이 누락되었습니다.");
        var data=new MitetraModelData{Manifest=JsonConvert.DeserializeObject<JObject>(payloads["manifest"],Settings)!,Snapshot=JsonConvert.DeserializeObject<ExtractModel>(payloads["snapshot"],Settings)!,Context=JsonConvert.DeserializeObject<ProjectContext>(payloads["context"],Settings)!,Measurements=JsonConvert.DeserializeObject<JArray>(payloads["measurements"],Settings)!,Profile=JsonConvert.DeserializeObject<MappingProfile>(payloads["profile"],Settings)!};Validate(data);return data;
    }
    public static void BindVisualFiles(string databasePath,IEnumerable<string> paths)
    {
        // File names are compared without regard to case, so "A.glb" and "a.glb" from different
        // folders count as duplicates. Only the name is stored, not the path.
        var db=Load(databasePath);var array=new JArray();var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var path in paths){var name=Path.GetFileName(path);if(!names.Add(name)||!File.Exists(path))throw new InvalidDataException("표시용 모델 파일이 누락되거나 중복되었습니다.");
            array.Add(new JObject{["name"]=name,["sha256"]=FileHash(path),["bytes"]=new FileInfo(path).Length});}
        if(array.Count==0)throw new InvalidDataException("표시용 모델 파일이 없습니다.");
        // The new list replaces any earlier visual_files, and Save rewrites the database through
        // its temporary file.
        db.Manifest["visual_files"]=array;Save(db,databasePath);
    }
}
/// <summary>
/// Holds the state, two GUID strings and a message; Message starts as an empty string rather than
/// null.
/// </summary>
public sealed class MitetraIdentityReport
{
    public MitetraIdentityState State{get;set;}
    public string ResultsGuid{get;set;}
    public string MitetraGuid{get;set;}
    public string Message{get;set;}=string.Empty;
}
