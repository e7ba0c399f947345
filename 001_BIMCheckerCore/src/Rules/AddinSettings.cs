/*
 * Holds the add-in settings stored as settings.json under the rule package root folder: package
 * location, default profile, preview flag, server addresses and an opening percentage per project
 * file. Load reads that file and falls back to a default instance when the file is missing,
 * unreadable or malformed. Save writes to a temporary file first and then swaps it into place.
 * OpeningPercent and SetOpeningPercent share the dictionary through upper-cased path keys and the
 * same 0 to 100 range. ResolvePackagePath may turn a JSON package into a .db file, and in that
 * case it rewrites PackagePath and saves the settings as a side effect.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BIMChecker.Core.Rules
{
    /// <summary>
    /// 시스템 표준 설정 파일(규칙 패키지 루트 폴더의 settings.json).
    /// 프로그램 배치 경로가 바뀌어도 규칙 패키지와 검사 프로젝트를 찾을 수 있게 한다.
    /// </summary>
    public sealed class AddinSettings
    {
        [JsonProperty("package_path")]
        public string PackagePath { get; set; }

        [JsonProperty("default_profile")]
        public string DefaultProfile { get; set; }

        [JsonProperty("preview_rules")]
        public bool PreviewRules { get; set; }
        [JsonProperty("package_server")]
        public string PackageServer { get; set; }
        /// <summary>
        /// When AuthServer is null, serialization leaves this key out rather than writing a JSON
        /// null.
        /// </summary>
        [JsonProperty("auth_server", NullValueHandling = NullValueHandling.Ignore)]
        public string AuthServer { get; set; }

        [JsonProperty("project_opening_percent")]
        public Dictionary<string, double> ProjectOpeningPercent { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// The path is upper-cased so it matches keys stored by SetOpeningPercent whatever their
        /// case. A stored value that is NaN, infinite or outside 0 to 100, such as 150 from a
        /// hand-edited file, reads back as null instead of being returned.
        /// </summary>
        public double? OpeningPercent(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            return ProjectOpeningPercent.TryGetValue(path.ToUpperInvariant(), out var value)
                && !double.IsNaN(value)
                && !double.IsInfinity(value)
                && value >= 0 && value <= 100
                    ? value
                    : (double?)null;
        }

        /// <summary>
        /// A blank path means the project has not been saved yet, so no key exists to store under.
        /// The range check matches OpeningPercent, so any value stored here reads back unchanged.
        /// </summary>
        public void SetOpeningPercent(string path, double value)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException("프로젝트 파일을 먼저 저장하세요.");
            }
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            ProjectOpeningPercent[path.ToUpperInvariant()] = value;
        }

        public static string Path => System.IO.Path.Combine(RulePackageLocator.RootFolder, "settings.json");

        /// <summary>
        /// Every exception, including a JSON parse error, is swallowed. A file holding only the
        /// JSON literal null deserializes to null and is also replaced by defaults.
        /// </summary>
        public static AddinSettings Load()
        {
            try
            {
                if (File.Exists(Path))
                {
                    return JsonConvert.DeserializeObject<AddinSettings>(File.ReadAllText(Path, Encoding.UTF8))
                           ?? new AddinSettings();
                }
            }
            catch { }
            return new AddinSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(RulePackageLocator.RootFolder);
            // The GUID suffix gives each save its own temporary name. The finally block deletes
            // the temporary file only if it was not moved into place.
            var temp = Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonConvert.SerializeObject(this, Formatting.Indented),
                    new UTF8Encoding(false));
                // File.Replace needs an existing destination, so Move is used the first time the
                // file is written.
                if (File.Exists(Path)) File.Replace(temp, Path, null);
                else File.Move(temp, Path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>설정에 지정한 패키지가 없으면 로컬·업데이트 경로를 찾아 호환 SQLite로 사용한다.</summary>
        public string ResolvePackagePath()
        {
            // A null path, a missing file or a non-.json package is returned unchanged without any
            // conversion.
            var path = !string.IsNullOrEmpty(PackagePath) ? PackagePath : RulePackageLocator.FindLatest();
            if (path == null || !File.Exists(path) ||
                !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
            // 신뢰 설정이나 서명 파일이 있으면 JSON을 그대로 쓰고, 없으면 같은 이름의 .db로 변환한다.
            if (File.Exists(System.IO.Path.Combine(RulePackageLocator.RootFolder, "package-trust.json")) ||
                    File.Exists(PackageSignature.SignaturePathFor(path))) return path;
            // For example, rules.json becomes rules.db. Storing and saving the new path means
            // later calls see a .db path and return early.
            path = SqliteRulePackage.Migrate(path, System.IO.Path.ChangeExtension(path, ".db"));
            PackagePath = path;
            Save();
            return path;
        }
    }
}
