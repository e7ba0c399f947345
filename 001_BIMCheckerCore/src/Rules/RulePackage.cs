using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BIMChecker.Core.Measures;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace BIMChecker.Core.Rules
{
    /// <summary>
    /// 규칙 패키지: 규칙 버전, 측정항목 정의, 매핑 프로필과 출고 정보. JSON 파일 또는
    /// SQLite 파일(<see cref="SqliteRulePackage"/>)로 저장된다.
    /// </summary>
    public sealed class RulePackage
    {
        /// <summary>
        /// Package JSON settings. Members without an explicit name are written in snake_case, and
        /// date-like text inside rule JSON stays text, so a round trip keeps the checksum.
        /// </summary>
        public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            DateParseHandling = DateParseHandling.None,
            TypeNameHandling = TypeNameHandling.None
        };

        [JsonProperty("package_id")] public string PackageId { get; set; } = string.Empty;
        [JsonProperty("built_at")] public DateTime BuiltAt { get; set; }
        [JsonProperty("built_by")] public string BuiltBy { get; set; }
        [JsonProperty("note")] public string Note { get; set; }
        /// <summary>기준일 정책. "project_date"이면 <see cref="BaseDate"/> 하루만을 위해 생성한 패키지다.</summary>
        [JsonProperty("base_date_policy")] public string BaseDatePolicy { get; set; }
        [JsonProperty("base_date")] public DateTime? BaseDate { get; set; }
        [JsonProperty("include_draft")] public bool IncludeDraft { get; set; }
        /// <summary>true이면 현행 버전뿐 아니라 과거 버전 이력까지 담은 패키지다.</summary>
        [JsonProperty("includes_history")] public bool? IncludesHistory { get; set; }
        [JsonProperty("rules")] public List<RuleDefinition> Rules { get; set; } = new List<RuleDefinition>();
        [JsonProperty("measures")] public List<MeasureDefinition> Measures { get; set; } = new List<MeasureDefinition>();
        [JsonProperty("profiles")] public List<MappingProfile> Profiles { get; set; } = new List<MappingProfile>();
        [JsonProperty("grade_tables")] public List<GradeCompatibilityTable> GradeTables { get; set; }
        [JsonProperty("jurisdictions")] public List<JurisdictionInfo> Jurisdictions { get; set; } = new List<JurisdictionInfo>();
        [JsonProperty("laws")] public List<LawInfo> Laws { get; set; } = new List<LawInfo>();
        /// <summary>운영 출고 정보. 개발·검토용 패키지에는 없다(null).</summary>
        [JsonProperty("release")] public PackageReleaseInfo Release { get; set; }
        /// <summary>Lower-case hex SHA-256 of the package without this field.</summary>
        [JsonProperty("checksum")] public string Checksum { get; set; }

        [JsonIgnore] public bool IsRelease => Release?.IsRelease == true;

        public string ComputeChecksum()
        {
            var json = JObject.FromObject(this, JsonSerializer.Create(SerializerSettings));
            json.Remove("checksum");
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(json.ToString(Formatting.None)))).Replace("-", "").ToLowerInvariant();
        }

        public MeasureDefinition FindMeasure(string id)
            => id == null ? null : Measures.FirstOrDefault(m => string.Equals(m.MeasureId, id, StringComparison.Ordinal));

        /// <summary>
        /// The versions in force at the date: EffectiveFrom ≤ date &lt; EffectiveTo, an open end
        /// being unbounded. Preview rules are included only when asked for.
        /// </summary>
        public IEnumerable<RuleDefinition> RulesAt(DateTime baseDate, bool preview = false)
            => Rules.Where(r => (preview || !r.Preview) && InForce(r, baseDate));

        /// <summary>Rule ids that have no version in force at the date.</summary>
        public List<string> RuleIdsNotCoveredAt(DateTime baseDate, bool preview = false)
            => Rules.Where(r => preview || !r.Preview).GroupBy(r => r.RuleId)
                .Where(g => !g.Any(r => InForce(r, baseDate))).Select(g => g.Key).ToList();

        /// <summary>Rule ids with two versions whose validity windows overlap.</summary>
        public List<string> OverlappingRuleIds()
            => Rules.GroupBy(r => r.RuleId).Where(g => g.Any(a => g.Any(b => !ReferenceEquals(a, b)
                    && (a.EffectiveFrom ?? DateTime.MinValue) < (b.EffectiveTo ?? DateTime.MaxValue)
                    && (b.EffectiveFrom ?? DateTime.MinValue) < (a.EffectiveTo ?? DateTime.MaxValue))))
                .Select(g => g.Key).ToList();

        static bool InForce(RuleDefinition r, DateTime date)
            => (r.EffectiveFrom == null || r.EffectiveFrom.Value <= date) && (r.EffectiveTo == null || date < r.EffectiveTo.Value);

        /// <summary>
        /// With verify, a checksum that does not match the content is refused, and so is a release
        /// package that fails its release check.
        /// </summary>
        public static RulePackage Parse(string json, bool verify = true)
        {
            var package = JsonConvert.DeserializeObject<RulePackage>(json, SerializerSettings)
                ?? throw new InvalidDataException("규칙 패키지를 읽을 수 없습니다.");
            if (!verify) return package;
            if (!string.Equals(package.Checksum, package.ComputeChecksum(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("규칙 패키지 체크섬이 내용과 일치하지 않습니다.");
            var problems = PackageReleaseInfo.Validate(package);
            if (problems.Count > 0)
                throw new InvalidDataException("운영 패키지 출고 검사 실패: " + string.Join("; ", problems));
            return package;
        }

        /// <summary>A .db or .sqlite path is read as a SQLite package, any other path as JSON.</summary>
        public static RulePackage Load(string path, bool verifyChecksum = true)
            => SqliteRulePackage.IsDatabase(path) ? SqliteRulePackage.Load(path, verifyChecksum)
                : Parse(File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF'), verifyChecksum);

        public void Save(string path)
        {
            if (SqliteRulePackage.IsDatabase(path)) { SqliteRulePackage.Save(this, path); return; }
            File.WriteAllText(path, JsonConvert.SerializeObject(this, SerializerSettings), new UTF8Encoding(false));
        }

        public string Summary()
            => $"{PackageId} · 규칙 {Rules.Count}개 · 측정항목 {Measures.Count}개 · 매핑 프로필 {Profiles.Count}개";
    }

    /// <summary>규칙 패키지가 놓이는 폴더와 최신 패키지 선택.</summary>
    public static class RulePackageLocator
    {
        /// <summary>%APPDATA%\Brireren\BIMChecker: settings, trust, licence, runs and packages live here.</summary>
        public static string RootFolder
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brireren", "BIMChecker");

        public static string PackagesFolder => Path.Combine(RootFolder, "packages");

        /// <summary>The candidate whose file name sorts last; there is no fall-back to an older one.</summary>
        public static string FindLatest(string folder = null)
            => Candidates(folder ?? PackagesFolder).OrderByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase).FirstOrDefault();

        /// <summary>rules_package_*.db, .sqlite and .json files at the top of the folder.</summary>
        public static IEnumerable<string> Candidates(string folder)
            => Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "rules_package_*", SearchOption.TopDirectoryOnly)
                    .Where(f => SqliteRulePackage.IsDatabase(f) || f.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                : Enumerable.Empty<string>();
    }
}
