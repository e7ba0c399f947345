/*
 * Tests rule packages and their surrounding checks. Packages are saved and reloaded as JSON and
 * SQLite, and a checksum must match unless verification is turned off. Rule versions are chosen by
 * effective windows and preview flags, RuleValidator rejects rules the engine can't evaluate, and
 * the installer only places packages that verify. A release-mode package is refused when it lists
 * a blocking excluded rule, and LicenseGate maps a session's age to a verdict.
 */
using System.IO;
using BIMChecker.Core.Licensing;
using BIMChecker.Core.Rules;
using Xunit;

namespace BIMChecker.Tests;

public class RulePackageTests
{
    /// <summary>
    /// A unique temp folder per call, so packages from different tests never share a path.
    /// </summary>
    static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bimchecker-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void PackageRoundTripsThroughJsonAndSqlite()
    {
        var package = SyntheticSmokePackage.Create();
        var folder = TempFolder();
        var json = Path.Combine(folder, "rules_package_a.json");
        var db = Path.Combine(folder, "rules_package_a.db");
        package.Save(json);
        package.Save(db);
        // The same Load reads both the JSON and the SQLite file, and each must give back the
        // checksum, the rule count and the measure lookup.
        foreach (var loaded in new[] { RulePackage.Load(json), RulePackage.Load(db) })
        {
            Assert.Equal(package.Checksum, loaded.Checksum);
            Assert.Equal(package.Rules.Count, loaded.Rules.Count);
            Assert.Equal("element_exists", loaded.FindMeasure("test.door.exists").CalculatorId);
        }
        // Migrate returns the database path it was given.
        Assert.Equal(db, SqliteRulePackage.Migrate(json, db));
    }

    [Fact]
    public void ChangedPackageIsRefusedUnlessVerificationIsOff()
    {
        var path = Path.Combine(TempFolder(), "rules_package_b.json");
        SyntheticSmokePackage.Create().Save(path);
        // The threshold is edited in the text without recomputing the checksum, so the stored
        // checksum no longer matches.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"threshold\":10.0", "\"threshold\":1.0"));
        Assert.Throws<InvalidDataException>(() => RulePackage.Load(path));
        // With verification off the edited value loads as written.
        Assert.Equal(1.0, RulePackage.Load(path, verifyChecksum: false).Rules[0].Threshold);
    }

    [Fact]
    public void VersionWindowsSelectRulesAndFindOverlaps()
    {
        var package = new RulePackage();
        package.Rules.Add(new RuleDefinition { RuleId = "R1", Version = 1, EffectiveTo = new DateTime(2025, 1, 1) });
        package.Rules.Add(new RuleDefinition { RuleId = "R1", Version = 2, EffectiveFrom = new DateTime(2025, 1, 1) });
        package.Rules.Add(new RuleDefinition { RuleId = "R2", EffectiveFrom = new DateTime(2026, 1, 1) });
        package.Rules.Add(new RuleDefinition { RuleId = "P", Preview = true });
        // At the instant where version 1's EffectiveTo equals version 2's EffectiveFrom, only
        // version 2 is chosen, so the end of a window is exclusive.
        Assert.Equal(new[] { 2 }, package.RulesAt(new DateTime(2025, 1, 1)).Where(r => r.RuleId == "R1").Select(r => r.Version));
        Assert.DoesNotContain(package.RulesAt(new DateTime(2025, 6, 1)), r => r.RuleId == "P");
        // Preview rules are left out unless preview: true is passed.
        Assert.Contains(package.RulesAt(new DateTime(2025, 6, 1), preview: true), r => r.RuleId == "P");
        // R2's window has not started at this date, so it is the only id with no version in force.
        Assert.Equal(new[] { "R2" }, package.RuleIdsNotCoveredAt(new DateTime(2025, 6, 1)));
        // Windows that only touch at a boundary don't count as overlapping.
        Assert.Empty(package.OverlappingRuleIds());
        package.Rules[1].EffectiveFrom = new DateTime(2024, 12, 31);
        // Moving version 2's start a day earlier makes both versions of R1 apply on that day, so
        // R1 overlaps.
        Assert.Equal(new[] { "R1" }, package.OverlappingRuleIds());
    }

    [Fact]
    public void ValidatorRefusesRulesTheEngineCouldNotRun()
    {
        var def = new BIMChecker.Core.Measures.MeasureDefinition { MeasureId = "m" };
        // The valid baseline; each case below changes one thing: no threshold, "range" with a
        // single threshold, "grade_compatible" with text, an unknown measure, and an unknown
        // TargetFilter key.
        Assert.Empty(RuleValidator.Validate(new RuleDefinition { MeasureId = "m", Operator = ">=", Threshold = 1 }, def));
        Assert.NotEmpty(RuleValidator.Validate(new RuleDefinition { MeasureId = "m", Operator = ">=" }, def));
        Assert.NotEmpty(RuleValidator.Validate(new RuleDefinition { MeasureId = "m", Operator = "range", Threshold = 1 }, def));
        Assert.NotEmpty(RuleValidator.Validate(new RuleDefinition { MeasureId = "m", Operator = "grade_compatible", ThresholdText = "A" }, def));
        Assert.NotEmpty(RuleValidator.Validate(new RuleDefinition { MeasureId = "x", Operator = ">=", Threshold = 1 }, null));
        Assert.NotEmpty(RuleValidator.Validate(new RuleDefinition { MeasureId = "m", Operator = ">=", Threshold = 1, TargetFilter = new Newtonsoft.Json.Linq.JObject { ["colour"] = "red" } }, def));
    }

    [Fact]
    public void InstallerPlacesAVerifiedPackageAndRefusesAnAlteredOne()
    {
        var source = TempFolder();
        var packages = Path.Combine(TempFolder(), "packages");
        var good = Path.Combine(source, "rules_package_20260101.json");
        SyntheticSmokePackage.Create().Save(good);
        // The trust file named here doesn't exist, yet the package still installs.
        var report = PackageInstaller.Install(good, null, packages, Path.Combine(source, "no-trust.json"));
        Assert.True(report.Installed, report.Message);
        // The installed copy keeps its file name inside the packages folder.
        Assert.Equal(Path.Combine(packages, "rules_package_20260101.json"), RulePackageLocator.FindLatest(packages));

        var bad = Path.Combine(source, "rules_package_20260102.json");
        // One changed character breaks the checksum, so nothing is installed.
        File.WriteAllText(bad, File.ReadAllText(good).Replace("TEST-ONLY", "TEST-ONLX"));
        Assert.False(PackageInstaller.Install(bad, null, packages, null).Installed);
        // The refused package leaves no candidate behind.
        Assert.Single(RulePackageLocator.Candidates(packages));
    }

    [Fact]
    public void ReleasePackageWithABlockingExcludedRuleIsRefused()
    {
        var path = Path.Combine(TempFolder(), "rules_package_c.json");
        var package = new RulePackage { PackageId = "release-test", Release = new PackageReleaseInfo { Mode = PackageReleaseInfo.ReleaseMode } };
        package.Release.Excluded.Add(new ExcludedRule { RuleId = "R8", Status = "excluded" });
        package.Checksum = package.ComputeChecksum();
        package.Save(path);
        // A rule with status "excluded" doesn't stop loading.
        Assert.Single(RulePackage.Load(path).Release.Excluded);
        package.Release.Excluded.Add(new ExcludedRule { RuleId = "R9", Version = 2, Status = "blocking" });
        package.Checksum = package.ComputeChecksum();
        package.Save(path);
        // The message names the blocking rule's id and version.
        Assert.Contains("발행 중단 제외 규칙: R9 v2", Assert.Throws<InvalidDataException>(() => RulePackage.Load(path)).Message);
    }

    [Fact]
    public void LicenseGateFollowsTheSessionAge()
    {
        var now = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        // A 30-minute session verified at now.
        var session = new LicenseSession { Token = "t", TtlMinutes = 30, LastVerifiedUtc = now };
        Assert.Equal(LicenseGate.Verdict.LoginRequired, LicenseGate.Evaluate(null, now));
        // A session with no token needs a login whatever its age.
        Assert.Equal(LicenseGate.Verdict.LoginRequired, LicenseGate.Evaluate(new LicenseSession { LastVerifiedUtc = now }, now));
        Assert.Equal(LicenseGate.Verdict.Verified, LicenseGate.Evaluate(session, now.AddMinutes(10)));
        // A clock earlier than the last verification still counts as verified.
        Assert.Equal(LicenseGate.Verdict.Verified, LicenseGate.Evaluate(session, now.AddMinutes(-5)));
        // 10 minutes old is still verified, 11 needs a refresh, and 31, past the 30-minute TTL, is
        // expired.
        Assert.Equal(LicenseGate.Verdict.NeedsRefresh, LicenseGate.Evaluate(session, now.AddMinutes(11)));
        Assert.Equal(LicenseGate.Verdict.GraceExpired, LicenseGate.Evaluate(session, now.AddMinutes(31)));
    }
}
