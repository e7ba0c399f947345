using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BIMChecker.Core.Rules
{
    /// <summary>설치 결과 보고서.</summary>
    public sealed class InstallReport
    {
        public bool Installed { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>설치/배치된 패키지 파일(성공 시).</summary>
        public string InstalledPath { get; set; }
        /// <summary>배치된 서명 파일(성공 시). .db 패키지는 JSON 서명이 들어가지 않으므로 별도 파일.</summary>
        public string SignaturePath { get; set; }
        public List<string> Steps { get; } = new List<string>();
        /// <summary>설치 전에 선택되던 패키지(없으면 null).</summary>
        public string PreviousLatest { get; set; }
        /// <summary>설치 후 로더가 선택하는 패키지(파일 이름이 뒤처지면 최신이 아닐 수 있다).</summary>
        public string CurrentLatest { get; set; }
        public SignatureReport Verification { get; set; }
        /// <summary>이전 갱신이 도중에 끊겨 남은 격리 폴더(.staging-*)를 정리한 개수(누적 아님).</summary>
        public int CleanedStagingCount { get; set; }
        /// <summary>
        /// 운영 점검에서 최신 파일이 실패할 때 로더 후퇴 없이 이 파일만으로 검증됨을 확인한 후보(진단용).
        /// 후보 파일을 실제로 지우지는 않는다(로더의 자동 후퇴를 숨기지 않기 위해 수동 복구 절차만 안내).
        /// </summary>
        public string LastVerifiedFallbackCandidate { get; set; }
    }

    /// <summary>
    /// 규칙 패키지의 격리 검증·설치·원자 배치와 되돌림.
    /// 흐름: 원본→격리 폴더→서명·적용 조건 검증→배치→실패 시 기존 복귀.
    /// 검증까지 끝난 뒤에만 실제 packages 폴더에 배치하며, 검증 실패 시 라이브 폴더는 바뀌지 않는다.
    /// </summary>
    public static class PackageInstaller
    {
        public const string StagingPrefix = ".staging-";

        /// <summary>테스트 전용 주입 지점: 배치 도중 실패를 재현해 되돌림을 검증한다.</summary>
        public static Action<string> TestHook { get; set; }

        /// <summary>
        /// sourcePackagePath를 격리→검증→원자 배치→검증한다. 신뢰 설정(trustPath)이
        /// 있으면 전자서명까지, 없으면 체크섬-only로 명시해 검증한다(서명 검증으로 주장하지 않음).
        /// sourceSignaturePath가 null이면 패키지 경로로부터 서명 파일 경로를 정한다.
        /// validatePackage(선택)는 배치 전에 서명 검증을 통과한 패키지로 추가 검증한다(금지 대체 매핑 등);
        /// 위반 시 기존 파일을 그대로 두고 실패한다(검증보다 먼저 라이브 폴더를 바꾸지 않는다).
        /// </summary>
        public static InstallReport Install(
            string sourcePackagePath,
            string sourceSignaturePath,
            string packagesFolder,
            string trustPath,
            Func<RulePackage, string> validatePackage = null)
        {
            var report = new InstallReport();
            // Every early failure leaves Installed false and changes nothing on disk.
            if (string.IsNullOrEmpty(sourcePackagePath) || !File.Exists(sourcePackagePath))
            {
                report.Message = "원본 패키지 파일이 없습니다: " + sourcePackagePath;
                return report;
            }
            string fileName = Path.GetFileName(sourcePackagePath);
            // The prefix is required, and the extension must be .db or .json; the message names
            // only .db.
            if (!fileName.StartsWith("rules_package_", StringComparison.OrdinalIgnoreCase)
                || (!SqliteRulePackage.IsDatabase(fileName)
                    && !fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
            {
                report.Message = "패키지 파일 이름은 rules_package_*.db 이어야 합니다: " + fileName;
                return report;
            }
            sourceSignaturePath = sourceSignaturePath ?? PackageSignature.SignaturePathFor(sourcePackagePath);
            // Trust counts only when the trust file actually exists; a path that does not exist
            // gives checksum-only verification.
            bool trusted = !string.IsNullOrEmpty(trustPath) && File.Exists(trustPath);

            Directory.CreateDirectory(packagesFolder);
            // 예전에 갱신이 도중에 끊겨 남은 격리 폴더(.staging-*)를 치운다. 실제 폴더는 바뀌지 않는다.
            report.CleanedStagingCount = CleanStaging(packagesFolder, report.Steps);
            // 설치 전 선택되던 패키지(자동 후퇴·최신 파일 규칙 안내용).
            report.PreviousLatest = RulePackageLocator.FindLatest(packagesFolder);
            // A fresh GUID per run keeps concurrent or leftover staging folders apart, and the
            // prefix lets CleanStaging find leftover ones later.
            string stagingFolder = Path.Combine(packagesFolder, StagingPrefix + Guid.NewGuid().ToString("N"));
            string stagedPackage = Path.Combine(stagingFolder, fileName);
            string stagedSignature = PackageSignature.SignaturePathFor(stagedPackage);
            string target = Path.Combine(packagesFolder, fileName);
            string targetSignature = PackageSignature.SignaturePathFor(target);

            bool movedSignature = false;
            bool movedPackage = false;
            try
            {
                // 1) 격리 폴더에 복사 — 검증 전에는 실제 폴더에 쓰지 않는다.
                Directory.CreateDirectory(stagingFolder);
                File.Copy(sourcePackagePath, stagedPackage);
                if (File.Exists(sourceSignaturePath))
                    File.Copy(sourceSignaturePath, stagedSignature);
                else if (trusted)
                {
                    report.Message = "신뢰 설정이 있는 환경에서는 서명 파일(.sig)이 있어야 설치할 수 있습니다: "
                        + sourceSignaturePath;
                    // This return still runs the finally block, so the staged copy is removed.
                    return report;
                }
                report.Steps.Add("격리 폴더에 복사: " + stagingFolder);

                // 2) 격리본부터 검증(전자서명, 또는 신뢰 설정 없이 체크섬-only).
                report.Verification = PackageSignature.Verify(stagedPackage, trustPath ?? "");
                report.Steps.Add($"설치 전 검증({report.Verification.Mode}): " + report.Verification.Describe());
                if (!report.Verification.Verified)
                {
                    report.Message = "설치 전 검증 실패: 설치하지 않았고 기존 파일은 그대로입니다. "
                        + report.Verification.Error;
                    return report;
                }

                // 추가 검증(서명 통과 후): 예) 금지 대체 매핑 감지 등 적용 조건.
                string condition = validatePackage != null
                    ? validatePackage(PackageSignature.LoadWithTrust(stagedPackage, trustPath ?? ""))
                    : null;
                if (condition != null)
                {
                    report.Message = "패키지 적용 조건 위반: " + condition;
                    return report;
                }

                if (!trusted)
                    report.Steps.Add("주의: 신뢰 설정이 없어 체크섬만 확인했습니다(전자서명 검증 아님).");

                // 3) 실제 폴더에 같은 이름이 있으면 덮어쓰지 않고 멈춘다(안전 중지).
                if (File.Exists(target))
                {
                    // Only a byte-identical file counts as already installed; any difference stops
                    // the install without overwriting.
                    if (File.ReadAllBytes(target).SequenceEqual(File.ReadAllBytes(stagedPackage)))
                    {
                        // 이미 같은 내용이 설치되어 있음: 아무것도 바꾸지 않고 성공 처리한다.
                        var installed = PackageSignature.LoadWithTrust(target, trustPath ?? "");
                        string installedCondition = validatePackage != null ? validatePackage(installed) : null;
                        // Throwing sends this case to the catch block; nothing was moved, so
                        // rollback deletes nothing.
                        if (installedCondition != null) throw new InvalidDataException(installedCondition);
                        report.Installed = true;
                        report.InstalledPath = target;
                        report.SignaturePath = File.Exists(targetSignature) ? targetSignature : null;
                        report.Message = "같은 내용이 이미 설치되어 있습니다(변경 없음).";
                        report.CurrentLatest = RulePackageLocator.FindLatest(packagesFolder);
                        return report;
                    }
                    report.Message = "같은 이름의 다른 패키지가 이미 있어 덮어쓰지 않습니다: " + target;
                    return report;
                }

                // 새 파일 이름이 현재 최신보다 앞서면 설치해도 로더가 예전 파일을 고른다.
                if (report.PreviousLatest != null && string.Compare(
                        Path.GetFileName(report.PreviousLatest), fileName,
                        StringComparison.OrdinalIgnoreCase) > 0)
                    report.Steps.Add("주의: 새 파일 이름이 현재 최신보다 앞서므로 설치해도 로더가 선택하지 않습니다: "
                        + Path.GetFileName(report.PreviousLatest));

                // 4) 서명을 먼저 배치하고(없는 옛 서명의 잘못된 검증 실패 창을 더 짧게), 패키지를 배치한다.
                if (File.Exists(stagedSignature))
                {
                    // The signature is moved before the package, so the package never sits in the
                    // live folder without its new .sig.
                    File.Move(stagedSignature, targetSignature);
                    movedSignature = true;
                    report.Steps.Add("서명 배치: " + targetSignature);
                }
                // The test hook runs between the two moves so a test can fail midway and exercise
                // rollback of the signature alone.
                TestHook?.Invoke("after_signature_move");
                File.Move(stagedPackage, target);
                movedPackage = true;
                report.Steps.Add("패키지 배치: " + target);
                TestHook?.Invoke("after_package_move");

                // 5) 배치된 실제 파일을 다시 검증(배치 경로의 정책 우회 없이).
                SignatureReport after = PackageSignature.Verify(target, trustPath ?? "");
                if (!after.Verified)
                    throw new InvalidDataException("배치 후 검증 실패: " + after.Error);
                string postCondition = validatePackage != null
                    ? validatePackage(PackageSignature.LoadWithTrust(target, trustPath ?? "")) : null;
                if (postCondition != null)
                    throw new InvalidDataException("배치 후 적용 조건 위반: " + postCondition);
                report.Installed = true;
                report.InstalledPath = target;
                report.SignaturePath = movedSignature ? targetSignature : null;
                report.CurrentLatest = RulePackageLocator.FindLatest(packagesFolder);
                report.Message = "설치 완료: " + fileName
                    + (report.CurrentLatest == target ? " (로더가 선택하는 최신 파일)" : " (최신 파일 아님)");
                return report;
            }
            catch (Exception ex)
            {
                // Only files this run moved are deleted; a pre-existing target was returned
                // earlier and is never touched here.
                if (movedPackage && File.Exists(target))
                    try { File.Delete(target); } catch { }
                if (movedSignature && File.Exists(targetSignature))
                    try { File.Delete(targetSignature); } catch { }
                report.Installed = false;
                report.InstalledPath = null;
                report.SignaturePath = null;
                report.Message = "설치 실패(되돌림): " + ex.Message + " 기존 파일은 그대로입니다.";
                report.CurrentLatest = RulePackageLocator.FindLatest(packagesFolder);
                return report;
            }
            finally
            {
                // Staging is always removed, even on early returns; a failed delete is swallowed
                // and left for CleanStaging on the next run.
                try { if (Directory.Exists(stagingFolder)) Directory.Delete(stagingFolder, true); }
                catch { }
            }
        }

        /// <summary>격리 폴더(.staging-*)를 치운다. 실제 패키지·.sig는 건드리지 않는다.</summary>
        public static int CleanStaging(string packagesFolder, List<string> steps = null)
        {
            if (!Directory.Exists(packagesFolder)) return 0;
            int cleaned = 0;
            foreach (string dir in Directory.GetDirectories(packagesFolder, StagingPrefix + "*"))
            {
                try
                {
                    Directory.Delete(dir, true);
                    cleaned++;
                    steps?.Add("남은 격리 폴더 정리: " + dir);
                }
                catch { }
            }
            return cleaned;
        }

        /// <summary>
        /// 읽기 전용 진단: 실제 packages 폴더의 최신 선택 파일을 검증하고, 실패하면 검증되는 파일 이름만
        /// 짚어 준다. 후보 파일을 옮기거나 지우지 않는다(로더의 자동 후퇴를 숨기지 않는다).
        /// </summary>
        public static InstallReport CheckInstalled(string packagesFolder, string trustPath)
        {
            var report = new InstallReport();
            bool trusted = !string.IsNullOrEmpty(trustPath) && File.Exists(trustPath);
            // Only counts leftover staging folders and never deletes them, keeping this check
            // read-only.
            int staging = Directory.Exists(packagesFolder)
                ? Directory.GetDirectories(packagesFolder, StagingPrefix + "*").Length : 0;
            if (staging > 0)
                report.Steps.Add($"남은 격리 폴더 {staging}개(이전 갱신이 도중에 끊긴 흔적). 설치기 재실행 시 정리됩니다.");
            report.CurrentLatest = RulePackageLocator.FindLatest(packagesFolder);
            if (report.CurrentLatest == null)
            {
                report.Message = "설치된 패키지가 없습니다: " + packagesFolder;
                return report;
            }
            report.Verification = PackageSignature.Verify(report.CurrentLatest, trustPath ?? "");
            report.Steps.Add($"최신 파일 {Path.GetFileName(report.CurrentLatest)} 검증(" + report.Verification.Mode
                + "): " + report.Verification.Describe());
            if (!trusted)
                report.Steps.Add("주의: 신뢰 설정이 없어 체크섬만 확인했습니다(전자서명 검증 아님).");
            if (report.Verification.Verified)
            {
                report.Installed = true;
                report.InstalledPath = report.CurrentLatest;
                report.Message = "정상: 로더가 선택하는 최신 파일이 검증됩니다.";
                return report;
            }
            // 최신이 실패할 때 로더 후퇴 없이 이 파일만으로 검증되는 이전(후보) 파일을 후보로만 짚는다.
            var older = RulePackageLocator.Candidates(packagesFolder)
                .Select(f => (file: f, ord: Path.GetFileName(f)))
                .OrderByDescending(x => x.ord, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.file).Skip(1);
            foreach (string file in older)
            {
                if (PackageSignature.Verify(file, trustPath ?? "").Verified)
                {
                    report.LastVerifiedFallbackCandidate = file;
                    break;
                }
            }
            report.Message = "최신 파일 검증 실패: 로더는 이 파일을 거부하며 이전 파일로 자동 후퇴하지 않습니다. "
                + report.Verification.Error
                + (report.LastVerifiedFallbackCandidate == null
                    ? " 검증되는 이전 파일도 없습니다: 검증된 패키지와 .sig 를 다시 설치해야 합니다."
                    : " 복구: 최신 파일(" + Path.GetFileName(report.CurrentLatest)
                      + ")과 그 .sig 를 packages 폴더에서 제거하면 검증되는 "
                      + Path.GetFileName(report.LastVerifiedFallbackCandidate)
                      + " 이(가) 선택됩니다. 제거는 관리자가 수동으로 수행합니다.");
            return report;
        }
    }
}
