/*
 * Runs CheckEngine over a hand-built model of two rooms and one door against
 * SyntheticSmokePackage, then checks the verdicts for each subject and the text ReadinessSummary
 * builds from that run. It also checks how ApplicabilityEvaluator reads rule preconditions against
 * a ProjectContext. SmokeRun is shared: both run tests take their package and results from it, and
 * it is internal so that other tests can reuse it.
 */
using System.Linq;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using Xunit;

namespace BIMChecker.Tests
{
    public class CheckEngineTests
    {
        /// <summary>
        /// ElementId and HostElementId get the same number. The results below are looked up by
        /// subject keys such as doc//R1, built from the DocumentId "doc" and the UniqueId given
        /// here.
        /// </summary>
        static ElementKey Key(string id, long n) => new ElementKey { DocumentId = "doc", UniqueId = id, ElementId = n, HostElementId = n };

        /// <summary>Two rooms (12 m², 8 m²) and one 1.2 m door, run through the core's sample package.</summary>
        internal static (RulePackage Package, ExtractModel Model, ProjectContext Project, CheckRun Run) SmokeRun()
        {
            var package = SyntheticSmokePackage.Create();
            var model = new ExtractModel();
            model.Project.DocumentId = "doc";
            model.Rooms.Add(new RoomInfo { Key = Key("R1", 1), Category = "Rooms", Name = "A", Area = 12 });
            model.Rooms.Add(new RoomInfo { Key = Key("R2", 2), Category = "Rooms", Name = "B", Area = 8 });
            model.Doors.Add(new DoorInfo { Key = Key("D1", 3), Category = "Doors", Name = "D", Width = 1.2 });
            var project = new ProjectContext();
            // Every caller of SmokeRun gets the same package, model, empty ProjectContext and
            // BuiltInMeasureResolver.
            return (package, model, project, CheckEngine.Run(package, model, project, new BuiltInMeasureResolver()));
        }

        [Fact]
        public void Run_GivesVerdictsAndNoDataForMissingInput()
        {
            var run = SmokeRun().Run;
            DisplayStatus Status(string rule, string subject) => run.Results.Single(r => r.RuleId == rule && r.SubjectKey == subject).Status;
            Assert.Equal(4, run.ActiveRules);
            // 12 m² passes and 8 m² fails, so the package's room-area threshold lies above 8 and
            // at most 12.
            Assert.Equal(DisplayStatus.Pass, Status("TEST-ROOM-AREA", "doc//R1"));
            Assert.Equal(DisplayStatus.Fail, Status("TEST-ROOM-AREA", "doc//R2"));
            Assert.Equal(DisplayStatus.Pass, Status("TEST-DOOR-NOMINAL", "doc//D1"));
            // No calculator or mapping gives door.clear_width: NoData, never a pass.
            var missing = run.Results.Single(r => r.RuleId == "TEST-CLEAR-WIDTH-MISSING");
            Assert.Equal(DisplayStatus.NoData, missing.Status);
            // The reason code names why the value is missing, and the readiness summary repeats
            // it.
            Assert.Contains("NoMapping", missing.ReasonCodes);
            // An existence rule over a category whose modelling is not confirmed complete is not decided either.
            Assert.Equal(DisplayStatus.NoData, Status("TEST-DOOR-EXISTS-INCOMPLETE", "project"));
        }

        [Fact]
        public void ReadinessSummary_CountsDecidedAndMissingRules()
        {
            var (package, _, _, run) = SmokeRun();
            var text = ReadinessSummary.Build(run, package);
            // The area and nominal-width rules are decided and the other two are left needing
            // data, so both rates below come out as 2 / 4 = 50.0%.
            Assert.Contains("규칙 4건: 확정 판정 2 / 데이터 보완 2", text);
            Assert.Contains("추출 가능률 50.0% · 확정 판정률 50.0%", text);
            Assert.Contains("NoMapping", text);
        }

        [Fact]
        public void Applicability_ReadsANullRegionAsOpenAndApproximateZoningAsUnknown()
        {
            var project = new ProjectContext { EnergyRegion = "중부1", Zoning = "제2종일반주거지역" };
            RuleDefinition Rule(string precondition) => new RuleDefinition { Precondition = Newtonsoft.Json.Linq.JObject.Parse(precondition) };
            // A null region imposes no condition, so the rule applies even though the project has
            // a region set.
            Assert.Equal(Applicability.Applies, ApplicabilityEvaluator.Evaluate(Rule("""{ "region": null }"""), project).app);
            // Marking zoning as approximate turns an exact zoning match into Unknown rather than
            // Applies.
            project.Approximate.Add("zoning");
            Assert.Equal(Applicability.Unknown, ApplicabilityEvaluator.Evaluate(Rule("""{ "zoning": "제2종일반주거지역" }"""), project).app);
        }
    }
}
