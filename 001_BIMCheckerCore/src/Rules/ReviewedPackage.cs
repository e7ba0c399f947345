/*
 * Decides whether a rule package file may be used for checks against a given project context.
 * Problems gathers user-facing Korean messages for every reason the loaded package cannot serve
 * that context; Inspect loads and verifies the file, fills a report, and turns any exception into
 * report errors instead of throwing. Install chains these: it inspects first, compares the
 * checksum with an optional expected one, and installs through PackageInstaller with a callback
 * that repeats Problems and the checksum test. It then inspects the installed copy, so the
 * checksum is compared at three points in the flow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace BIMChecker.Core.Rules
{
    /// <summary>
    /// A package may be safe globally and yet be the wrong one for the caller's base date,
    /// profile or selection; therefore scoped checks are evaluated against the supplied context.
    /// </summary>
    public static class ReviewedPackage
    {
        /// <summary>
        /// Starts from the list returned by PackageReleaseInfo.Validate and appends to it; an empty
        /// list means every check passed, and several messages can accumulate for one package.
        /// </summary>
        public static List<string> Problems(RulePackage pkg, ProjectContext context)
        {
            var problems = PackageReleaseInfo.Validate(pkg);
            if (!pkg.IsRelease) problems.Add("검수 연결이 없는 개발·시험 패키지입니다. DB에서 --release 로 생성한 운영 패키지를 선택해 주세요.");
            // Release may be null, in which case the null-conditional yields null and that null is
            // what gets compared with the operational source kind.
            if (pkg.Release?.SourceKind != PackageReleaseInfo.SourceOperational) problems.Add("운영 DB에서 생성한 패키지가 아닙니다. 합성 시험 또는 출처 미확인 패키지는 적용할 수 없습니다.");
            if (pkg.Rules.Count == 0) problems.Add("검수 완료 규칙이 0개입니다. 규칙 버전과 측정항목의 검수 기록을 준비한 후 패키지를 다시 생성해 주세요.");
            // The prefix test ignores case, so an id such as "test-01" is also rejected.
            if (pkg.Rules.Any(r => r.RuleId.StartsWith("TEST-", StringComparison.OrdinalIgnoreCase))) problems.Add("TEST 규칙이 포함되어 있어 실제 법규 검사에 사용할 수 없습니다.");
            if (pkg.OverlappingRuleIds().Count > 0) problems.Add("동일 규칙의 버전 유효기간이 겹칩니다. 패키지를 다시 검수해 주세요.");
            // Uses the same selection as the report's SelectedRules count, so a package with rules
            // that all fall outside the base date or chosen domains fails here.
            if (!Selected(pkg, context).Any()) problems.Add("현재 기준일과 검토 범위에 해당하는 규칙이 0개입니다. 법규 설정의 기준일·검토 범위를 확인해 주세요.");
            // Skipped when no profile is chosen or the built-in general profile name is chosen;
            // otherwise the name must match a package profile exactly, case included.
            if (!string.IsNullOrEmpty(context.ProfileName)
                && context.ProfileName != "일반 (시스템값·형상만)"
                && !pkg.Profiles.Any(p => p.Name == context.ProfileName))
                problems.Add("선택한 매핑 프로필이 이 패키지에 없습니다: " + context.ProfileName + ". 법규 설정에서 다시 선택해 주세요.");
            // Only packages built with the "project_date" policy are tied to one date; a null
            // BaseDate fails the comparison, and .Date ignores time of day on both sides.
            if (pkg.BaseDatePolicy == "project_date" && pkg.BaseDate?.Date != context.BaseDate.Date)
                problems.Add("특정 기준일로 생성한 패키지와 프로젝트 기준일이 다릅니다. 해당 기준일의 패키지 또는 버전 이력 패키지가 필요합니다.");
            return problems;
        }

        /// <summary>
        /// Rules in effect at the base date (preview rules included), narrowed to the context's
        /// domains; an empty Domains set keeps every domain.
        /// </summary>
        private static IEnumerable<RuleDefinition> Selected(RulePackage pkg, ProjectContext context)
            => pkg.RulesAt(context.BaseDate, preview: true)
               .Where(r => context.Domains.Count == 0 || context.Domains.Contains(r.Domain));

        /// <summary>Verify, classify exclusions, and explain a candidate as a complete unit.</summary>
        public static ReviewedPackageReport Inspect(string path, string trustPath, ProjectContext context)
        {
            // Built before the try so that even a failed load returns a report carrying the path,
            // base date and profile.
            var rep = new ReviewedPackageReport { Path = path, BaseDate = context.BaseDate, ProfileName = context.ProfileName };
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    throw new FileNotFoundException("검수된 규칙 패키지 파일을 선택해 주세요. 지정된 파일이 없으면 다른 파일로 자동 전환하지 않습니다.");
                // The name must begin with "rules_package_", and the file must be a SQLite
                // database or end in ".json".
                if (!Path.GetFileName(path).StartsWith("rules_package_", StringComparison.OrdinalIgnoreCase)
                    || (!SqliteRulePackage.IsDatabase(path) && !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("패키지 파일 이름은 rules_package_*.db 이어야 합니다.");

                RulePackage pkg;
                // The mere presence of the trust file selects signature verification; without it
                // only the checksum is checked and a warning says so.
                if (File.Exists(trustPath))
                {
                    rep.Verification.Mode = SignatureReport.ModeSigned;
                    // The imported key is disposed when the signed branch ends.
                    using var pub = PackageSignature.ImportTrust(trustPath, out var trustLabel);
                    rep.Verification.TrustLabel = trustLabel;
                    pkg = PackageSignature.LoadVerified(path, PackageSignature.SignaturePathFor(path), pub);
                    // A key labelled as test-only still verifies and loads the package, but the
                    // added error keeps it from being applied.
                    if (rep.Verification.TrustLabel?.IndexOf(PackageSignature.TestOnlyLabel, StringComparison.OrdinalIgnoreCase) >= 0)
                        rep.Errors.Add("시험용 공개키(TEST ONLY)로 검증한 패키지는 실제 법규 검사에 적용할 수 없습니다.");
                }
                else
                {
                    pkg = RulePackage.Load(path, verifyChecksum: true);
                    rep.Warnings.Add("신뢰 공개키가 없어 체크섬만 확인했습니다. 검수자 이름은 DB 기록이며 발행자 신원 확인은 전자서명 설정이 필요합니다.");
                }
                // Reached only after a successful load; any exception jumps to the catch, leaving
                // Verified unset and the package fields empty.
                rep.Verification.Verified = true;
                rep.Verification.PackageId = pkg.PackageId;
                rep.Package = pkg;
                rep.PackageId = pkg.PackageId;
                rep.Checksum = pkg.Checksum;
                rep.PackageRules = pkg.Rules.Count;
                rep.SelectedRules = Selected(pkg, context).Count();
                rep.Coverage = InspectionCoverage.Build(pkg, context);
                rep.ExcludedRules = pkg.Release?.Excluded.Count ?? 0;
                rep.Errors.AddRange(Problems(pkg, context));
                var uncovered = pkg.RuleIdsNotCoveredAt(context.BaseDate, true).Count;
                if (uncovered > 0) rep.Warnings.Add($"기준일에 유효한 버전이 없는 규칙 {uncovered}건은 이번 검사에서 제외됩니다.");
                if (rep.ExcludedRules > 0) rep.Warnings.Add($"빌드 시 제외된 규칙 {rep.ExcludedRules}건은 검사하지 않습니다. 전체 DB 규칙 검사로 해석하지 마세요.");
                if (context.SavedAt == null) rep.Warnings.Add("프로젝트 조건이 저장되지 않았습니다. 용도·지역 등 미입력 조건은 판단 보류로 표시합니다.");
            }
            catch (Exception ex) { rep.Errors.Add(ex.Message); rep.Verification.Error = ex.Message; }
            return rep;
        }

        /// <summary>
        /// The complete change gate. The caller may pass the reviewed checksum; any post-review
        /// change, failed check or verification failure stops it.
        /// </summary>
        public static ReviewedPackageReport Install(string path, string packagesFolder, string trustPath,
                                                    ProjectContext context, string expectedChecksum = null)
        {
            // Install reuses the full inspection, so a file that cannot be loaded or verified
            // never reaches the installer.
            var before = Inspect(path, trustPath, context);
            if (!before.CanRun) return before;
            // A null expectedChecksum skips this comparison; otherwise any content change after
            // the caller's preview stops the install.
            if (expectedChecksum != null && before.Checksum != expectedChecksum)
            {
                before.Errors.Add("미리 확인한 후 패키지 내용이 변경됐습니다. 다시 확인해 주세요.");
                return before;
            }

            // The callback returns null to accept, or all problems joined by newlines to reject;
            // rechecking the checksum catches a file replaced between Inspect and the copy.
            var install = PackageInstaller.Install(path, null, packagesFolder, trustPath,
                pkg =>
                {
                    var problems = Problems(pkg, context);
                    if (pkg.Checksum != before.Checksum) problems.Add("설치 중 원본 패키지가 변경됐습니다. 다시 확인해 주세요.");
                    return problems.Count == 0 ? null : string.Join("\n", problems);
                });
            if (!install.Installed)
            {
                before.Errors.Add(install.Message);
                return before;
            }

            // The returned report describes the installed copy rather than the source, and a
            // checksum mismatch with the first inspection is recorded as an error.
            var after = Inspect(install.InstalledPath, trustPath, context);
            if (after.Checksum != before.Checksum)
                after.Errors.Add("설치 후 패키지 내용이 달라 적용하지 않았습니다.");
            return after;
        }
    }
}
