using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Reports
{
    /// <summary>
    /// Viewer 연계 결과 계약(bimchecker-mitetra-results-1). 규칙 로직은 Core에만 두고 UI는
    /// measure_id 키로 값을 표시만 한다.
    /// 단위 규약: Viewer(glTF)와 Revit 사이의 단위 계약은 미터다. Revit 내부 단위
    /// (feet)를 쓰지 않는다. 위치·거리(m), 각도(deg), 면적(m²), 비율(0~1), ElementId(정수).
    /// 호환성 원칙: 기존 필드를 바꾸거나 제거하지 않고, 새 필드는 추가만 한다.
    /// </summary>
    public static class MitetraResultExport
    {
        /// <summary>
        /// Build writes this value into the root "schema" field, and Parse rejects any document
        /// whose "schema" differs, so changing it makes results written under the old value
        /// unreadable here.
        /// </summary>
        public const string Schema = "bimchecker-mitetra-results-1";
        /// <summary>
        /// InjectIntoMitetra writes the results under this ZIP entry path, and ReadFromMitetra
        /// looks for it; both compare the name ignoring case.
        /// </summary>
        public const string EntryName = "bimcheck/results.json";
        public const string SidecarSuffix = ".bimcheck.json"; // <model>.mitetra.bimcheck.json

        /// <summary>실행 묶음(아카이브 실행 ZIP 또는 메모리)을 실행당 결과 묶음으로 환원.
        /// rules[] 에는 이번 실행에서 결과가 나온 규칙만 적는다.</summary>
        public static JObject Build(RunArchive archive, string modelGuid = null, string viewName = null)
        {
            // The run supplies the results, counts and identity fields, the snapshot supplies the
            // element records, and archive.Package supplies rule metadata.
            var run = archive.Run;
            var snap = archive.Snapshot;
            // Keys are the string form of each element key, compared ordinally, so two keys
            // differing only in letter case stay separate entries.
            var elements = new Dictionary<string, JObject>(StringComparer.Ordinal);
            // Add keeps the first record seen for a key and ignores later ones, so the order of
            // the loops below decides which record is exported when one key appears in several
            // lists.
            void Add(ElementInfo e)
            {
                var key = e.Key.ToString();
                if (elements.ContainsKey(key)) return;
                elements[key] = new JObject
                {
                    ["key"] = key,
                    ["doc"] = e.Key.DocumentId,
                    ["link"] = e.Key.LinkPath,
                    ["uid"] = e.Key.UniqueId,
                    ["linked"] = e.Key.IsLinked,
                    ["host_id"] = e.Key.HostElementId,
                    ["id"] = e.Key.ElementId,
                    ["category"] = e.Category,
                    ["name"] = e.Name,
                    ["level"] = e.Level,
                };
            }
            // Rooms go in first, then doors, windows, walls, stairs, railings, parking and
            // devices; if a key were listed both as a room and as a device, the room's category,
            // name and level are what the output carries.
            foreach (var r in snap.Rooms) Add(r);
            foreach (var d in snap.Doors) Add(d);
            foreach (var w in snap.Windows) Add(w);
            foreach (var w in snap.Walls) Add(w);
            foreach (var s in snap.Stairs) Add(s);
            foreach (var r in snap.Railings) Add(r);
            foreach (var p in snap.Parking) Add(p);
            foreach (var d in snap.Devices) Add(d);

            // One object per run result, in run.Results order; a result without a measurement gets
            // a JSON null "measurement", not an empty object.
            var results = new JArray();
            foreach (var r in run.Results)
            {
                // The measurement block is where UI values keyed by measure_id come from; quality
                // and source are written as enum names.
                var m = r.Measurement;
                results.Add(new JObject
                {
                    ["rule_id"] = r.RuleId,
                    ["rule_version"] = r.RuleVersion,
                    // 표시 상태·점검 구분·실행 상태를 함께 적는다. UI는 display.precedence
                    // 한 벌로 그리며, NotApplicable·NoData·Error를 합격으로 그리지 않는다.
                    ["status"] = r.Status.ToString(),
                    ["applicability"] = r.Applicability.ToString(),
                    ["data_state"] = r.DataState.ToString(),
                    // 낮은 자동 검사 판정(Review)은 UI가 일반 합격으로 표시하지 않는다.
                    ["verdict"] = r.Verdict.ToString(),
                    ["provisional_verdict"] = r.ProvisionalVerdict?.ToString(),
                    ["execution_state"] = r.ExecutionState.ToString(),
                    ["reason_codes"] = new JArray(r.ReasonCodes),
                    ["subject_key"] = r.SubjectKey,
                    ["scope_key"] = r.ScopeKey,
                    ["element_ids"] = new JArray(r.ElementIds), // host ElementId (viewer 매칭 키)
                    ["level"] = r.LevelName,
                    ["name"] = r.RoomName,
                    ["measured"] = r.Measured,
                    ["threshold"] = r.Threshold,
                    ["unit"] = r.Unit,
                    ["message"] = r.Message,
                    ["measurement"] = m == null ? null : new JObject
                    {
                        ["measure_id"] = m.MeasureId,
                        ["value"] = m.Value,
                        ["unit"] = m.Unit,
                        ["text"] = m.TextValue,
                        ["lower_bound"] = m.LowerBound,
                        ["upper_bound"] = m.UpperBound,
                        ["quality"] = m.Quality.ToString(),
                        ["source"] = m.Source.ToString(),
                        ["calculator_id"] = m.CalculatorId,
                        ["calculator_version"] = m.CalculatorVersion,
                        ["source_element_keys"] = new JArray(m.SourceElementKeys),
                        ["reasons"] = new JArray(m.Reasons),
                        ["evidence"] = m.Evidence,
                    },
                });
            }

            // 실행한 규칙 전부(통과·해당없음 포함).
            var rules = new JArray(archive.Package.Rules
                .Where(x => run.Results.Any(r => r.RuleId == x.RuleId && r.RuleVersion == x.Version))
                .Select(x => new JObject
                {
                    ["rule_id"] = x.RuleId,
                    ["version"] = x.Version,
                    ["title"] = x.Title,
                    ["level"] = x.Level,
                    ["law_reference"] = x.LawReference,
                    ["domain"] = x.Domain,
                }));

            // Each count key's string form becomes a property name in "summary". The rules array
            // above lists a package rule only when some result matches both its RuleId and its
            // version, so a rule whose version differs from the results' version is left out.
            var counts = new JObject(run.Counts.Select(c => new JProperty(c.Key.ToString(), c.Value)));
            // The note is carried inside the output so a reader of the JSON alone sees the metre
            // contract.
            var unitsNote = "Viewer(glTF)와 Revit 사이의 단위 계약은 미터. Revit 내부 단위(feet)를 쓰지 않는다.";
            // Parse later checks only schema, units.length, units.area and that results and
            // elements are arrays; the other sections pass unchecked. started_at uses the
            // round-trip "o" format, base_date is date-only, and display.precedence is the order
            // StatusByHostId uses, where an earlier name beats a later one.
            var root = new JObject
            {
                ["schema"] = Schema,
                ["units"] = new JObject
                {
                    ["length"] = "m",
                    ["area"] = "m2",
                    ["angle"] = "deg",
                    ["ratio"] = "0-1",
                    ["note"] = unitsNote,
                },
                ["identity"] = new JObject
                {
                    ["match_by"] = "element.host_id (Revit ElementId, 호스트 문서) 또는 element.key (문서+링크경로+UniqueId)",
                    ["model_guid"] = modelGuid,
                    ["view_name"] = viewName,
                    ["document_id"] = run.DocumentId,
                    ["snapshot_id"] = run.SnapshotId,
                },
                ["run"] = new JObject
                {
                    ["run_id"] = run.RunId,
                    ["started_at"] = run.StartedAt.ToString("o"),
                    ["base_date"] = run.BaseDate.ToString("yyyy-MM-dd"),
                    ["package_id"] = run.PackageId,
                    ["package_content_hash"] = run.PackageContentHash,
                    ["engine_version"] = run.EngineVersion,
                    ["phase"] = run.Phase,
                    ["profile"] = run.ProfileName,
                    ["active_rules"] = run.ActiveRules,
                    ["title"] = snap.Project.Title,
                },
                ["summary"] = counts,
                ["elements"] = new JArray(elements.Values),
                ["rules"] = rules,
                ["results"] = results,
                ["display"] = new JObject
                {
                    ["status_colors"] = new JObject
                    {
                        ["Pass"] = "#2e8b57",
                        ["Fail"] = "#d33",
                        ["Warning"] = "#e69500",
                        ["NoData"] = "#888",
                        ["Manual"] = "#4a6fa5",
                        ["NotApplicable"] = "#bbb",
                        ["Error"] = "#a0f",
                    },
                    ["precedence"] = new JArray("Error", "Fail", "Warning", "NoData", "Manual", "Pass", "NotApplicable"),
                },
            };
            // 읽는 쪽과 같은 검증을 거친 결과만 돌려준다.
            return Parse(root.ToString(Formatting.None));
        }

        /// <summary>
        /// FileMode.CreateNew makes this throw an IOException if the path already exists, so a
        /// second Save to the same path fails instead of replacing the file.
        /// </summary>
        public static void Save(JObject results, string path)
        {
            // 덮어쓰지 않는다. 재기계측을 원하면 호출 측에서 명시적으로 지운다.
            using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
            {
                // The file is written as indented UTF-8 without a BOM. Inside a .mitetra, the entry is
                // written compact.
                sw.Write(results.ToString(Formatting.Indented));
            }
        }

        /// <summary>
        /// File.ReadAllText detects a leading UTF-8 BOM, so files with or without one load; the
        /// text then goes through the same checks as Parse.
        /// </summary>
        public static JObject Load(string path)
        {
            return Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>
        /// Parse is shared by Build, Load and ReadFromMitetra, so every JObject they return has
        /// passed the same schema and unit checks.
        /// </summary>
        public static JObject Parse(string json)
        {
            // 날짜를 DateTime으로 자동 변환하지 않는다(오프셋·표시 왜곡 방지). 문자열로 둔다.
            JObject o;
            // With DateParseHandling.None, started_at stays the exact string Build wrote instead
            // of becoming a DateTime that could be re-rendered with a different offset.
            using (var jr = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                o = JObject.Load(jr);
            // A missing "schema" casts to null, which also fails this comparison and throws.
            if ((string)o["schema"] != Schema)
                throw new InvalidDataException("지원하지 않는 결과 계약: " + o["schema"]);
            // The null-conditional means a missing "units" object gives null and fails with the
            // length message before area is checked.
            if ((string)o["units"]?["length"] != "m")
                throw new InvalidDataException("길이 단위는 m 이어야 합니다.");
            if ((string)o["units"]?["area"] != "m2")
                throw new InvalidDataException("면적 단위는 m2 이어야 합니다.");
            // The "is JArray" test also rejects a missing member or one holding an object or
            // string.
            if (!(o["results"] is JArray) || !(o["elements"] is JArray))
                throw new InvalidDataException("results/elements 배열이 필요합니다.");
            return o;
        }

        /// <summary>원본 .mitetra 는 고쳐 쓰지 않고, 검사 결과 항목을 덧붙인 새 .mitetra 를 만든다.
        /// ZIP client data region은 Revit의 .mitetra Publish/Import 왕복에서 보존되지 않으므로
        /// 쓰지 않는다.</summary>
        public static void InjectIntoMitetra(string mitetraPath, string outputMitetraPath, JObject results,
            bool allowGuidMismatch = false)
        {
            // 낡은 파일·엉뚱한 모델의 파일을 말없이 봉인하지 않는다(증거 연계).
            var check = IdentityCheck(results, ReadModelGuidFromMitetra(mitetraPath));
            // Only Mismatch blocks the injection, and only when allowGuidMismatch is false;
            // Unknown, where either GUID is absent, proceeds like Match.
            if (check.State == MitetraIdentityState.Mismatch && !allowGuidMismatch)
                throw new InvalidDataException(check.Message);
            // .mitetra 는 glTF(JSON)+리소스를 담은 ZIP 이다. 원본 항목을 그대로 옮기고
            // 결과 파일만 덧붙인다(렌더 리소스와 읽기 경로는 건드리지 않는다).
            using (var zin = ZipFile.OpenRead(mitetraPath))
            using (var fs = new FileStream(outputMitetraPath, FileMode.CreateNew, FileAccess.Write))
            using (var zout = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // Tracks whether the source carries a glTF model, judged only by entry name
                // extension.
                var hasModelFile = false;
                // Entries are copied in the source's order, so the results entry always ends up
                // last in the output.
                foreach (var e in zin.Entries)
                {
                    // An existing results entry is dropped so that injecting into an
                    // already-injected .mitetra leaves exactly one results entry.
                    if (string.Equals(e.FullName, EntryName, StringComparison.OrdinalIgnoreCase)) continue; // 재삽입 시 교체
                    // The check is by name only, case-insensitive, so "scene.GLB" counts.
                    if (e.FullName.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase) ||
                        e.FullName.EndsWith(".glb", StringComparison.OrdinalIgnoreCase)) hasModelFile = true;
                    // Entry bytes are copied unchanged, but each entry is recompressed with
                    // Optimal rather than keeping its original compression.
                    var ne = zout.CreateEntry(e.FullName, CompressionLevel.Optimal);
                    using (var s = e.Open()) using (var d = ne.Open()) s.CopyTo(d);
                }
                // Thrown only after every entry has been copied, since the model check needs the
                // whole loop.
                if (!hasModelFile)
                    throw new InvalidDataException(".mitetra 안에 .gltf/.glb 가 없습니다: " + mitetraPath);
                // Written compact and as UTF-8 without a BOM, unlike the indented file Save
                // writes.
                var resultsEntry = zout.CreateEntry(EntryName, CompressionLevel.Optimal);
                using (var sw = new StreamWriter(resultsEntry.Open(), new UTF8Encoding(false)))
                    sw.Write(results.ToString(Formatting.None));
            }
        }

        /// <summary>
        /// Opens the ZIP read-only and returns the validated results, or null when no results entry
        /// exists.
        /// </summary>
        public static JObject ReadFromMitetra(string mitetraPath)
        {
            using (var z = ZipFile.OpenRead(mitetraPath))
            {
                // The lookup ignores case, matching how InjectIntoMitetra skips the entry. A .mitetra
                // without results gives null, not an exception.
                var e = z.Entries.FirstOrDefault(x => string.Equals(x.FullName, EntryName, StringComparison.OrdinalIgnoreCase));
                if (e == null) return null;
                // A results entry that fails Parse's checks raises InvalidDataException here
                // rather than returning null.
                using (var sr = new StreamReader(e.Open(), Encoding.UTF8)) return Parse(sr.ReadToEnd());
            }
        }

        /// <summary>Viewer 매칭: host ElementId(정수) → 상태(우선순위 반영). 링크 요소는
        /// 호스트 요소의 상태로 보이지 않게 하고, 그 키를 unresolvedLinkedKeys 로 알린다.</summary>
        public static Dictionary<long, string> StatusByHostId(JObject results, out List<string> unresolvedLinkedKeys)
        {
            // Uses the document's own precedence when present; otherwise it falls back to the same
            // order Build writes.
            var precedence = (results["display"]?["precedence"] as JArray)?.Select(x => x.ToString()).ToList()
                ?? new List<string> { "Error", "Fail", "Warning", "NoData", "Manual", "Pass", "NotApplicable" };

            // 링크 요소가 걸린 host_id 와 그 요소 키(보수적으로 상태 표시 생략)
            var linkedKeys = new HashSet<long>();
            var unresolvedByHost = new Dictionary<long, List<string>>();
            // Collects every host id that has at least one linked element, with those elements'
            // keys, before any result is read.
            foreach (var e in results["elements"] as JArray ?? new JArray())
            {
                // A boolean "linked" decides on its own; only when it is absent or not a boolean
                // does a non-empty "link" mark the element as linked. For example, {"linked":
                // false, "link": "a.rvt"} counts as not linked.
                if (e["linked"] is JValue flag && flag.Type == JTokenType.Boolean
                    ? (bool)flag
                    : !string.IsNullOrEmpty((string)e["link"]))
                {
                    // A missing host_id is treated as host id 0.
                    var host = e["host_id"]?.Value<long>() ?? 0;
                    linkedKeys.Add(host);
                    if (!unresolvedByHost.TryGetValue(host, out var keys)) unresolvedByHost[host] = keys = new List<string>();
                    // A missing key is recorded as an empty string.
                    keys.Add((string)e["key"] ?? "");
                }
            }

            // Maps host ElementId to the single status chosen for it across all results.
            var byId = new Dictionary<long, string>();
            var unresolvedSet = new HashSet<string>();
            foreach (var r in results["results"] as JArray ?? new JArray())
            {
                // A result with no status competes with the empty string as its status.
                var status = r["status"]?.ToString() ?? "";
                foreach (var idv in r["element_ids"] as JArray ?? new JArray())
                {
                    // Each element id is read as a 64-bit integer, matching the keys of the
                    // returned map.
                    var id = idv.Value<long>();
                    // Any id that carries a linked element is left out of the map entirely, even
                    // for results on the host element with that id; its linked keys are reported
                    // once each, however many results mention the id.
                    if (linkedKeys.Contains(id)) { foreach (var k in unresolvedByHost[id]) unresolvedSet.Add(k); continue; }
                    // A lower precedence index wins. For example, Pass (index 5) then Fail (index
                    // 1) on id 7 leaves Fail. A status missing from the list has index -1, so it
                    // replaces any listed status, and no listed status replaces it.
                    if (!byId.TryGetValue(id, out string prev) || precedence.IndexOf(status) < precedence.IndexOf(prev))
                        byId[id] = status;
                }
            }
            // Sorted ordinally so the reported keys come out in the same order on every call.
            unresolvedLinkedKeys = unresolvedSet.OrderBy(k => k, StringComparer.Ordinal).ToList();
            return byId;
        }

        /// <summary>단순 호출부 호환용. 해소하지 못한 링크 요소 키는 버린다.</summary>
        public static Dictionary<long, string> StatusByHostId(JObject results)
        {
            // Same map as the two-argument overload, with the list of unresolved linked keys
            // dropped.
            return StatusByHostId(results, out _);
        }
        /// <summary>.mitetra(glTF ZIP) 안의 .gltf가 기록한 asset.extras.ModelGuid 를 읽는다(증거 대조용).
        /// 항목 이름·개수를 가정하지 않고 .gltf/.glb 를 훑는다.</summary>
        public static string ReadModelGuidFromMitetra(string mitetraPath)
        {
            // Entries are scanned in ZIP order, and the first non-empty GUID found in any .gltf or
            // .glb entry is returned.
            using (var z = ZipFile.OpenRead(mitetraPath))
            {
                foreach (var e in z.Entries)
                {
                    // Only JsonException is caught, so a malformed glTF entry is skipped and the
                    // scan moves on, while other exceptions propagate to the caller.
                    try
                    {
                        if (e.FullName.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase))
                        { using (var sr = new StreamReader(e.Open(), Encoding.UTF8)) { var g = (string)JObject.Parse(sr.ReadToEnd())["asset"]?["extras"]?["ModelGuid"]; if (!string.IsNullOrEmpty(g)) return g; } }
                        else if (e.FullName.EndsWith(".glb", StringComparison.OrdinalIgnoreCase))
                        { using (var ms = new MemoryStream()) { using (var s = e.Open()) s.CopyTo(ms); var g = GlbModelGuid(ms.ToArray()); if (!string.IsNullOrEmpty(g)) return g; } }
                    }
                    catch (JsonException) { }
                }
            }
            // Reached when no model entry carries asset.extras.ModelGuid, which IdentityCheck then
            // reports as Unknown.
            return null;
        }

        /// <summary>GLB(glTF 2.0 바이너리) 청크0(JSON)에서 asset.extras.ModelGuid 를 읽는다(표준 바이너리 레이아웃).</summary>
        static string GlbModelGuid(byte[] glb)
        {
            // Needs at least the 12-byte GLB header plus the first chunk's 8-byte header, and the
            // leading "glTF" magic bytes.
            if (glb.Length < 20 || glb[0] != 'g' || glb[1] != 'l' || glb[2] != 'T' || glb[3] != 'F') return null;
            // Bytes 12 to 15 hold the first chunk's length, and bytes 16 to 19 hold its type;
            // BitConverter reads them in machine byte order, which matches the little-endian
            // layout on little-endian hosts.
            int len = BitConverter.ToInt32(glb, 12);
            // Returns null when the first chunk is not typed JSON or its stated length runs past
            // the end of the buffer.
            if (BitConverter.ToUInt32(glb, 16) != 0x4E4F534A || 20 + len > glb.Length) return null; // JSON 청크
            // The JSON chunk starts right after the 20 header bytes.
            var json = Encoding.UTF8.GetString(glb, 20, len);
            return (string)JObject.Parse(json)["asset"]?["extras"]?["ModelGuid"];
        }

        /// <summary>교차검증: 결과 파일의 모델 GUID 와 해당 .mitetra 가 기록한 GUID 대조 판정.</summary>
        public static MitetraIdentityReport IdentityCheck(JObject results, string mitetraModelGuid)
        {
            // A missing identity block or model_guid yields null and leads to Unknown below.
            var resultsGuid = (string)results["identity"]?["model_guid"];
            var report = new MitetraIdentityReport { ResultsGuid = resultsGuid, MitetraGuid = mitetraModelGuid };
            // When both GUIDs are missing, the message names only the results side, because that
            // side is tested first.
            if (string.IsNullOrEmpty(resultsGuid) || string.IsNullOrEmpty(mitetraModelGuid))
            {
                report.State = MitetraIdentityState.Unknown;
                report.Message = "모델 GUID 를 대조할 수 없습니다("
                    + (string.IsNullOrEmpty(resultsGuid) ? "결과에 model_guid 없음" : ".mitetra 에 asset.extras.ModelGuid 없음")
                    + "). 요소 ID 만으로 대응하므로 다른 모델의 결과일 수 있습니다.";
                return report;
            }
            // Both sides are normalized before comparing. For example, "{AB-CD}" and " abcd" both
            // become "abcd" and match.
            if (string.Equals(NormalizeGuid(resultsGuid), NormalizeGuid(mitetraModelGuid), StringComparison.OrdinalIgnoreCase))
            {
                report.State = MitetraIdentityState.Match;
                report.Message = "모델 GUID 일치: " + mitetraModelGuid;
                return report;
            }
            // Any two non-empty GUIDs that still differ after normalization end here, and
            // InjectIntoMitetra refuses them unless the caller overrides.
            report.State = MitetraIdentityState.Mismatch;
            report.Message = "모델 GUID 불일치: 결과 " + resultsGuid + " / .mitetra " + mitetraModelGuid
                + ". 다른 모델의 결과를 표시하지 않습니다.";
            return report;
        }

        /// <summary>
        /// Trims whitespace first, then braces, then removes hyphens and lowercases. It is only
        /// called after both inputs are checked as non-empty.
        /// </summary>
        static string NormalizeGuid(string g) => g.Trim().Trim('{', '}').Replace("-", "").ToLowerInvariant();
    }
}
