/*
 * Tests the room finish height, window opening, firefighter window and coverage ratio measures,
 * each on a small input whose answer is worked out by hand. Each test builds its input, calls the
 * calculator or resolver, and checks the value, the quality and the evidence fields. The room test
 * also clears and rebuilds the finish triangles of one snapshot to cover the partial-ceiling case,
 * and the coverage test changes the same site object between two calls.
 */
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Spatial;
using Xunit;

namespace BIMChecker.Tests
{
    /// <summary>Room and legal measures that the extractor feeds, on small inputs.</summary>
    public class MeasureTests
    {
        static Pt P(double x, double y, double z) => new Pt { X = x, Y = y, Z = z };
        /// <summary>
        /// Every fixture measurement is marked Validated, so the Estimated quality checked in later
        /// assertions comes from the code under test.
        /// </summary>
        static Measurement Dim(string id, double value, string unit) =>
            new Measurement { MeasureId = id, Value = value, Unit = unit, Quality = MeasurementQuality.Validated };

        [Fact]
        public void RoomFinishHeight_AreaWeightsASlopedCeiling_AndWithholdsPartialCoverage()
        {
            // 4 x 3 room, floor finish at 10 m, ceiling sloping from 12 m (x = 0) to 13 m (x = 4):
            // heights run from 2 to 3 m, area-weighted average 2.5 m.
            var room = new RoomInfo { Key = new ElementKey { DocumentId = "doc", UniqueId = "R1" }, Category = "Rooms", Height = 3.0 };
            var model = new ExtractModel();
            var square = new List<Pt> { P(0, 0, 0), P(4, 0, 0), P(4, 3, 0), P(0, 3, 0) };
            // The space is keyed by the string form of the room key, and the calculator has to
            // find the room's boundary through that pairing.
            model.SpatialGeometry = new SpatialSnapshot { SnapshotId = model.SnapshotId, ElevationBasis = "absolute",
                Spaces = { new SpaceGeometry { Key = room.Key.ToString(), FloorElevation = 10, Boundary = { square } } },
                FinishSurfaces = new List<FinishTriangle>() };
            // Adds one rectangle from x0 to x1 and y 0 to 3 as two triangles split along its
            // diagonal, with z rising linearly from z0 at x0 to z1 at x1.
            void Face(string key, string role, double x0, double x1, double z0, double z1)
            {
                model.SpatialGeometry.FinishSurfaces.Add(new FinishTriangle { Key = key, Role = role, A = P(x0, 0, z0), B = P(x1, 0, z1), C = P(x1, 3, z1) });
                model.SpatialGeometry.FinishSurfaces.Add(new FinishTriangle { Key = key, Role = role, A = P(x0, 0, z0), B = P(x1, 3, z1), C = P(x0, 3, z0) });
            }
            Face("doc//FLOOR", "floor", 0, 4, 10, 10);
            // Gives a ceiling 2 m above the floor at x = 0 and 3 m above it at x = 4, so the
            // linear mean over the room is (2 + 3) / 2 = 2.5.
            Face("doc//CEIL", "overhead", 0, 4, 12, 13);
            var m = RoomFinishHeightCalculator.Calculate(model, room);
            Assert.Equal(2.5, m.Value.Value, 6);
            // The calculator returns Estimated even though every input is Validated.
            Assert.Equal(MeasurementQuality.Estimated, m.Quality);
            Assert.Equal(2.0, (double)m.Evidence["minimum_height_m"], 6);
            Assert.Equal(3.0, (double)m.Evidence["maximum_height_m"], 6);

            // With the ceiling over only half the room, no value is given.
            model.SpatialGeometry.FinishSurfaces.RemoveAll(f => f.Role == "overhead");
            // The ceiling now spans only x 0 to 2, which is 6 of the room's 12 m².
            Face("doc//CEIL", "overhead", 0, 2, 12, 12.5);
            // Analyze returns the failure reason along with the measurement, while Calculate
            // returns only the measurement.
            var half = RoomFinishHeightCalculator.Analyze(model, room);
            Assert.Null(half.Measurement);
            Assert.Equal("FinishCoverageIncomplete", half.Failure);
        }

        [Fact]
        public void WindowOpening_UsesDeclaredRatioThenFamily_AndRefusesContradiction()
        {
            // The window area is 1.2 × 1.5 = 1.8 m², and the declared ratio of 0.5 gives 0.9 m².
            var window = new WindowInfo { Width = 1.2, Height = 1.5, Dimensions = { Dim("window.openable_ratio", 0.5, "number") } };
            Assert.Equal(0.9, WindowOpeningCalculator.Calculate(window).Value.Value, 6);
            // No ratio and a fixed family: zero opening. A sliding family takes the default 25 %.
            Assert.Equal(0, WindowOpeningCalculator.Calculate(new WindowInfo { Width = 1.2, Height = 1.5, FamilyName = "Window-Fixed" }).Value.Value);
            // 1.8 m² × 0.25 = 0.45 m².
            Assert.Equal(0.45, WindowOpeningCalculator.Calculate(new WindowInfo { Width = 1.2, Height = 1.5, FamilyName = "Window-Sliding-Double" }).Value.Value, 6);
            // Declared not openable, yet declared with an openable area: no value.
            var contradictory = new WindowInfo { Dimensions = { Dim("window.is_openable", 0, "number"), Dim("window.openable_area", 0.5, "m2") } };
            // The window is declared not openable but also has an openable area of 0.5 m², so no
            // measurement is returned.
            Assert.Null(WindowOpeningCalculator.Calculate(contradictory));
        }

        [Fact]
        public void FirefighterWindow_AddsSillReferenceAndPaneCounts()
        {
            var window = new WindowInfo
            {
                Key = new ElementKey { DocumentId = "doc", UniqueId = "W1" },
                Dimensions = { Dim("window.sill_height", 0.9, "m") },
                ConditionFacts = new List<Measurement> { Dim(FirefighterWindow.AccessFlag, 1, "number") },
                FirefighterGlazing = new FirefighterGlazingData { DeclaredPaneCount = 2,
                    Panes = { new GlassPaneData { Kind = GlassPaneKind.Float }, new GlassPaneData { Kind = GlassPaneKind.Tempered } } },
            };
            FirefighterWindow.Populate(window, "S1");
            // The second call checks that populating twice adds no duplicates, because each Single
            // below fails if there is more than one entry.
            FirefighterWindow.Populate(window, "S1");
            var sill = window.Dimensions.Single(d => d.MeasureId == FirefighterWindow.SillMeasure);
            Assert.Equal(0.9, sill.Value);
            // The sill value is copied unchanged, but its quality drops from Validated to
            // Estimated.
            Assert.Equal(MeasurementQuality.Estimated, sill.Quality);
            double Count(string id) => window.ConditionFacts.Single(f => f.MeasureId == id).Value.Value;
            Assert.Equal(2, Count(FirefighterWindow.PaneCount));
            Assert.Equal(1, Count(FirefighterWindow.FloatPaneCount));
            // The tempered pane is counted as strengthened.
            Assert.Equal(1, Count(FirefighterWindow.StrengthenedPaneCount));
        }

        [Fact]
        public void CoverageRatio_ReadsTheExtractedAreas_AndLeavesDuplicatesToTheAutomaticChoice()
        {
            // 400 m² / 1000 m² = 0.4.
            var site = new ProjectQuantityInfo { Key = new ElementKey { DocumentId = "doc", UniqueId = "P" },
                Dimensions = { Dim("building.footprint_area", 400, "m2"), Dim("site.area", 1000, "m2") } };
            Measurement Coverage() => new BuiltInMeasureResolver().Resolve(new MeasureRequest { MeasureId = "building.coverage_ratio" },
                new EvaluationContext { Model = new ExtractModel { ProjectQuantities = site },
                    Package = new BIMChecker.Core.Rules.RulePackage { Measures = { new MeasureDefinition { MeasureId = "building.coverage_ratio", CanonicalUnit = "ratio" } } } });
            var clean = Coverage();
            Assert.Equal(0.4, clean.Value.Value, 9);
            Assert.Equal(MeasurementQuality.Validated, clean.Quality);
            // A second, flagged site area beside the clean one is not taken just for coming first.
            site.Dimensions.Insert(1, new Measurement { MeasureId = "site.area", Unit = "m2", Quality = MeasurementQuality.Missing, Reasons = { "SiteBoundaryOpen" } });
            Assert.Equal(0.4, Coverage().Value.Value, 9);
        }
    }
}
