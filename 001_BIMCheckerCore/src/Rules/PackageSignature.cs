using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Rules
{
    /// <summary>패키지 서명 검증 결과. 신뢰 근거를 호출자에게 드러낸다 —
    /// "우리가 존재한다는 이유로 신뢰"하는 검증이 아니다.</summary>
    public sealed class SignatureReport
    {
        /// <summary>무결성 확인만 수행됨 — 발행자 검증 없음(신뢰 설정 부재/호환 경로).</summary>
        public const string ModeChecksumOnly = "checksum_only";

        /// <summary>RSA-SHA256 전자서명 검증됨.</summary>
        public const string ModeSigned = "signed";

        public bool Verified { get; set; }
        public string Mode { get; set; } = ModeChecksumOnly;
        public string TrustLabel { get; set; }
        public string Error { get; set; }
        public string PackageId { get; set; }

        /// <summary>QA/감사 UI에 표시할 서명 상태 한 줄.</summary>
        public string Describe()
        {
            // Any mode other than signed is described as checksum-only. Error is only meaningful
            // when Verified is false.
            if (Mode != ModeSigned)
                return Verified ? "체크섬 검증만 수행 (신뢰 공개키 미설정)" : $"체크섬 검증 실패: {Error}";
            return Verified
                ? $"전자서명 검증됨{(string.IsNullOrEmpty(TrustLabel) ? "" : " (" + TrustLabel + ")")}"
                : $"전자서명 검증 실패: {Error}";
        }
    }

    /// <summary>
    /// 규칙 패키지 서명 검증.
    /// DB 안의 체크섬은 표시값이었으므로, 패키지 파일의 원자적 교체본을 조작해도 무결성 검증이 통과했다.
    /// 발행자(책임자) 공개키로 돌리는 .sig 파일을 서명한 쪽만 넘기도록 한다 — 체크섬은 감사 기록으로만 남는다.
    /// </summary>
    public static class PackageSignature
    {
        public const string TrustSchema = "bimchecker-trust-1";
        public const string SignatureSchema = "bimchecker-signature-1";
        public const string Algorithm = "RSA-SHA256-PKCS1";
        public const string TestOnlyLabel = "TEST ONLY";

        public static string SignaturePathFor(string packagePath)
        {
            return packagePath + ".sig";
        }

        /// <summary>
        /// 기준 정책 경로로 패키지를 연다. 신뢰 공개키가 설정되어 있으면 DB를 읽기 전에
        /// 패키지 서명을 검증한다. 공개키가 없을 때만 DB 무결성 검증으로 내려간다.
        /// </summary>
        public static RulePackage LoadWithTrust(string packagePath, string trustPath)
        {
            // The presence of the trust file alone chooses the path. Without it, only the DB
            // integrity load runs. With it, a .sig is required.
            if (!File.Exists(trustPath)) return RulePackage.Load(packagePath, true);
            // A malformed trust file throws here and does not fall back to the checksum path. The
            // key is disposed once loading returns.
            using (var key = ImportTrust(trustPath, out _))
                return LoadVerified(packagePath, SignaturePathFor(packagePath), key);
        }

        /// <summary>출시 전제조건 점검(SignaturePosture)에서 한 번으로 쓰도록 검증 결과를 돌려준다.</summary>
        public static SignatureReport Verify(string packagePath, string trustPath)
        {
            // Mode is fixed from the trust file's existence before anything is read. A signed-mode
            // failure therefore still reports Mode as signed.
            var report = new SignatureReport {
                Mode = File.Exists(trustPath) ? SignatureReport.ModeSigned : SignatureReport.ModeChecksumOnly
            };
            try
            {
                RulePackage package;
                if (report.Mode == SignatureReport.ModeSigned)
                {
                    using (var key = ImportTrust(trustPath, out var label))
                    {
                        report.TrustLabel = label;
                        package = LoadVerified(packagePath, SignaturePathFor(packagePath), key);
                    }
                }
                else
                {
                    package = RulePackage.Load(packagePath, true);
                }
                // Verified is set only after the package has fully loaded. Any earlier throw
                // leaves it false.
                report.Verified = true;
                report.PackageId = package.PackageId;
            }
            catch (Exception ex)
            {
                report.Verified = false;
                // Every exception, including a broken trust file, is turned into a report. Verify
                // itself does not throw.
                report.Error = ex.Message;
            }
            return report;
        }

        /// <summary>신뢰 공개키 설정 파일(JSON)을 읽는다.</summary>
        public static RSA ImportTrust(string trustPath, out string label)
        {
            JObject json;
            try { json = JObject.Parse(File.ReadAllText(trustPath)); }
            catch (Exception ex) { throw new InvalidDataException($"신뢰 공개키 설정 파일을 읽을 수 없습니다: {ex.Message}"); }
            // The schema must match exactly. A missing schema field also fails here.
            if ((string)json["schema"] != TrustSchema)
                throw new InvalidDataException("신뢰 공개키 설정 형식이 올바르지 않습니다 (schema).");
            label = (string)json["label"];
            var rsa = RSA.Create();
            try
            {
                // A missing modulus or exponent becomes an empty array. The import then fails and
                // is rewrapped as a corrupted-trust error below.
                rsa.ImportParameters(new RSAParameters {
                    Modulus = Convert.FromBase64String(((string)json["modulus"]) ?? ""),
                    Exponent = Convert.FromBase64String(((string)json["exponent"]) ?? "")
                });
                // Keys under 2048 bits are refused even when they import correctly. The same floor
                // is enforced on signing and on verifying.
                if (rsa.KeySize < 2048)
                    throw new InvalidDataException("신뢰 공개키는 RSA 2048비트 이상이어야 합니다.");
            }
            catch (InvalidDataException) { rsa.Dispose(); throw; }
            catch (Exception ex) { rsa.Dispose(); throw new InvalidDataException($"신뢰 공개키 설정이 손상되었습니다: {ex.Message}"); }
            return rsa;
        }

        /// <summary>공개키만 담은 신뢰 설정 파일 JSON(책임자 몫 — 패키지 배포와 함께).</summary>
        public static string ExportTrust(RSA key, string label = null)
        {
            // Passing false exports only modulus and exponent, so the output can be shipped
            // alongside packages.
            var p = key.ExportParameters(false); // 공개키만 — 비밀 유출 위험 없이 배포한다
            var json = new JObject {
                ["schema"] = TrustSchema,
                ["modulus"] = Convert.ToBase64String(p.Modulus),
                ["exponent"] = Convert.ToBase64String(p.Exponent)
            };
            // The label is optional. When it is absent, ImportTrust returns null and Describe
            // shows no label.
            if (!string.IsNullOrEmpty(label)) json["label"] = label;
            return json.ToString();
        }

        public static void Sign(string packagePath, string signaturePath, RSA privateKey)
        {
            // The package is parsed before signing, so a file that does not open as a rule package
            // is never signed. The exact bytes parsed are the ones signed.
            if (privateKey.KeySize < 2048) throw new InvalidDataException("RSA key must be at least 2048 bits");
            var bytes = File.ReadAllBytes(packagePath);
            SqliteRulePackage.ParseBytes(bytes, packagePath);
            var json = new JObject {
                ["schema"] = SignatureSchema,
                ["algorithm"] = Algorithm,
                ["signature"] = Convert.ToBase64String(privateKey.SignData(
                    bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            };
            // CreateNew throws if a signature file already exists. An existing .sig is never
            // overwritten.
            using (var stream = new FileStream(signaturePath, FileMode.CreateNew, FileAccess.Write))
            using (var writer = new StreamWriter(stream))
                writer.Write(json.ToString());
        }

        public static RulePackage LoadVerified(string packagePath, string signaturePath, RSA trustedPublicKey)
        {
            if (trustedPublicKey.KeySize < 2048) throw new InvalidDataException("RSA key must be at least 2048 bits");
            if (!File.Exists(packagePath))
                throw new InvalidDataException($"규칙 패키지 파일이 없습니다: {packagePath}");
            // 신뢰할 수 있는 서명 키가 있으면, 서명 파일이 없는 패키지는 받아들이지 않는다
            // (조작한 패키지에서 .sig를 떼어 체크섬 전용 경로로 우회하는 것을 막는다).
            if (!File.Exists(signaturePath))
                throw new InvalidDataException(
                    $"서명 파일(.sig)이 없습니다. 신뢰 공개키가 설정된 환경에서는 서명된 패키지만 로드합니다: {signaturePath}");
            JObject json;
            try { json = JObject.Parse(File.ReadAllText(signaturePath)); }
            catch (Exception ex) { throw new InvalidDataException($"서명 파일을 읽을 수 없습니다: {ex.Message}"); }
            if ((string)json["schema"] != SignatureSchema || (string)json["algorithm"] != Algorithm)
                throw new InvalidDataException("Unsupported package signature");
            // The package bytes are read once. The same buffer is verified and then parsed, so the
            // file cannot change between the check and the load.
            var bytes = File.ReadAllBytes(packagePath);
            byte[] signature;
            // A missing signature field becomes empty bytes and then fails verification. Bad
            // base64 is reported as a verification failure.
            try { signature = Convert.FromBase64String(((string)json["signature"]) ?? ""); }
            catch (FormatException) { throw new InvalidDataException("Package signature verification failed (서명 값 손상)"); }
            if (!trustedPublicKey.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidDataException("Package signature verification failed");
            return SqliteRulePackage.ParseBytes(bytes, packagePath);
        }
    }
}
