using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Spatial;
using Xunit;

namespace BIMChecker.Tests
{
    /// <summary>Each spatial calculator on a small hand-made geometry whose answer is worked out by hand.</summary>
    public class SpatialCalculatorTests
    {
        static Pt P(double x, double y, double z = 0) => new Pt { X = x, Y = y, Z = z };
        static List<Pt> Rect(double x0, double y0, double x1, double y1) => new List<Pt> { P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1) };
        static SpaceGeometry Space(string key, double x0, double y0, double x1, double y1, double floor = 0) =>
            new SpaceGeometry { Key = key, IsWalkable = true, FloorElevation = floor, Boundary = { Rect(x0, y0, x1, y1) } };
        static SpatialSnapshot Complete(SpatialSnapshot s) { SpatialInputs.DeclareAllComplete(s); return s; }
        static GridSpec Grid(double r) => new GridSpec { Resolution = r };

        [Fact]
        public void Width_FindsBottleneckBesideColumn()
        {
            // 10 x 2 corridor, full-width openings at both ends, a column from the floor edge up to y = 0.9:
            // the widest route passes at y = 1.45, 0.55 from the column and from the far wall, so 1.1 m.
            var s = Complete(new SpatialSnapshot
            {
                Spaces = { Space("C", 0, 0, 10, 2) },
                Openings = { new OpeningGeometry { Key = "D1", Start = P(0, 0), End = P(0, 2), Width = 2, FromSpaceKey = "C", IsPassable = true },
                             new OpeningGeometry { Key = "D2", Start = P(10, 0), End = P(10, 2), Width = 2, FromSpaceKey = "C", IsPassable = true } },
                Obstacles = { new ObstacleGeometry { Key = "COL", Kind = "column", SpaceKey = "C", Footprint = Rect(4.5, 0, 5.5, 0.9) } },
            });
            var r = WidthCalculator.Compute(s, "C", "D1", "D2", Grid(0.1));
            Assert.Equal(1.1, r.Value.Value, 6);
            Assert.Equal(MeasurementQuality.Validated, r.Quality);
            Assert.Equal("COL", (string)r.Evidence["bottleneck_cause_key"]);

            // The same corridor with no declaration of what was extracted is only an estimate.
            s.Inputs = null;
            Assert.Equal(MeasurementQuality.Estimated, WidthCalculator.Compute(s, "C", "D1", "D2", Grid(0.1)).Quality);
        }

        [Fact]
        public void WalkDistance_FarthestCellToExitDoor()
        {
            // 6 x 4 room with an exit door centred on the east wall at (6, 2). The farthest cell centre
            // (0.05, 0.05) lies sqrt(5.95² + 1.95²) = 6.2614 m away in a straight line; the grid path can
            // only be longer, by at most the stated error bound.
            var exit = new OpeningGeometry { Key = "EXIT", Start = P(6, 1), End = P(6, 3), Width = 2, FromSpaceKey = "A", IsPassable = true, IsExit = true };
            var s = Complete(new SpatialSnapshot { Spaces = { Space("A", 0, 0, 6, 4) }, Openings = { exit } });
            var r = WalkDistanceCalculator.Compute(s, "A", Grid(0.1));
            double straight = Math.Sqrt(5.95 * 5.95 + 1.95 * 1.95);
            Assert.Equal(MeasurementQuality.Validated, r.Quality);
            Assert.InRange(r.Value.Value, straight - 1e-9, straight + r.ErrorBound.Value);
            Assert.Equal("EXIT", (string)r.Evidence["destination_key"]);

            // Without any exit there is no destination: no value, and the missing relation is said.
            exit.IsExit = null;
            var none = WalkDistanceCalculator.Compute(s, "A", Grid(0.1));
            Assert.Null(none.Value);
            Assert.Equal(MeasurementQuality.Missing, none.Quality);
            Assert.Contains("MissingRelation", none.Reasons);
        }

        [Fact]
        public void ClearHeight_LowestOverheadIncludingOneNarrowerThanACell()
        {
            // Floor at 10 m. Ceiling at 12.7, a beam at 12.4 over cell centres, and a 4 cm duct at 12.3
            // that misses every 0.1 m cell centre but overlaps the room: the clear height is 2.3 m.
            var s = Complete(new SpatialSnapshot
            {
                Spaces = { Space("R", 0, 0, 4, 4, floor: 10) },
                Overheads = {
                    new OverheadGeometry { Key = "CEIL", Kind = "ceiling", BottomHeight = 12.7, Footprint = Rect(0, 0, 4, 4) },
                    new OverheadGeometry { Key = "BEAM", Kind = "beam", BottomHeight = 12.4, Footprint = Rect(0, 1.9, 4, 2.1) },
                    new OverheadGeometry { Key = "DUCT", Kind = "duct", BottomHeight = 12.3, Footprint = Rect(1.0, 0, 1.04, 4) } },
            });
            var r = ClearHeightCalculator.Compute(s, "R", Grid(0.1));
            Assert.Equal(2.3, r.Value.Value, 6);
            Assert.Equal(MeasurementQuality.Validated, r.Quality);
            Assert.Equal("DUCT", (string)r.Evidence["min_height_overhead_key"]);
            Assert.Equal(1, (int)r.Evidence["small_overhead_count"]);
            Assert.Equal(2.4, (double)r.Evidence["min_by_kind"].Single(k => (string)k["kind"] == "beam")["height"], 6);
        }

        [Fact]
        public void Coverage_UncoveredAreaOutsideDetectorRadius()
        {
            // A detector in the middle of a 10 x 10 room with a 5 m radius covers the inscribed disc:
            // 100 − 25π = 21.46 m² stays uncovered, within the stated frontier error bound.
            var s = Complete(new SpatialSnapshot
            {
                Spaces = { Space("R", 0, 0, 10, 10) },
                Devices = { new DevicePoint { Key = "DET", Kind = "detector", SpaceKey = "R", Location = P(5, 5) } },
            });
            var r = CoverageCalculator.Compute(s, new[] { "R" }, "detector", 5, CoveragePolicy.PlanarRadius, Grid(0.2));
            Assert.Equal(MeasurementQuality.Validated, r.Quality);
            Assert.InRange(r.Value.Value, 100 - 25 * Math.PI - r.ErrorBound.Value, 100 - 25 * Math.PI + r.ErrorBound.Value);
            Assert.Equal(100, (double)r.Evidence["total_area"], 6);
        }

        [Fact]
        public void Compartment_ClosedByRatedWallsThenOpenedByUnratedDoor()
        {
            // Rooms A and B side by side form a 10 x 4 compartment enclosed by rated walls: 40 m², closed.
            BarrierSegment Wall(string key, double x0, double y0, double x1, double y1) =>
                new BarrierSegment { Key = key, Start = P(x0, y0), End = P(x1, y1), Thickness = 0.2, IsFireBarrier = true, FireRating = "1h" };
            var s = Complete(new SpatialSnapshot
            {
                Spaces = { Space("A", 0, 0, 5, 4), Space("B", 5, 0, 10, 4) },
                Barriers = { Wall("S", 0, 0, 10, 0), Wall("E", 10, 0, 10, 4), Wall("N", 10, 4, 0, 4), Wall("W", 0, 4, 0, 0) },
            });
            var closed = CompartmentCalculator.Compute(s, new[] { "A", "B" }, Grid(0.1), "FC-1");
            Assert.True((bool)closed.Evidence["closed"]);
            Assert.Equal(40, closed.Value.Value, 6);
            Assert.Equal(MeasurementQuality.Validated, closed.Quality);

            // A door of unknown fire rating in the south wall leaves the boundary open: the area is kept
            // as an estimate with the missing relation stated.
            s.Openings.Add(new OpeningGeometry { Key = "D", Kind = "door", Start = P(2, 0), End = P(3, 0), Width = 1, FromSpaceKey = "A", IsPassable = true });
            var open = CompartmentCalculator.Compute(s, new[] { "A", "B" }, Grid(0.1), "FC-1");
            Assert.False((bool)open.Evidence["closed"]);
            Assert.Equal(40, open.Value.Value, 6);
            Assert.Equal(MeasurementQuality.Estimated, open.Quality);
            Assert.Contains("MissingRelation", open.Reasons);
        }

        [Fact]
        public void Penetration_CountsOnlyUnprotectedCrossings()
        {
            // A rated wall along y = 0. Run R1 crosses it bare, R2 crosses at a verified protection device,
            // R3 stops 5 cm short of it (a touch, reported for manual checking, not counted).
            MepRunGeometry Run(string key, double x, double y1) =>
                new MepRunGeometry { Key = key, Polyline = { P(x, -2), P(x, y1) }, BottomHeight = 1, Diameter = 0.1 };
            var s = Complete(new SpatialSnapshot
            {
                SnapshotId = "S1",
                Barriers = { new BarrierSegment { Key = "W", Start = P(0, 0), End = P(10, 0), Thickness = 0.2, IsFireBarrier = true, FireRating = "2h", BottomElevation = 0, TopElevation = 3 } },
                MepRuns = { Run("R1", 2, 2), Run("R2", 5, 2), Run("R3", 8, -0.05) },
                Protections = { new ProtectionDevice { Key = "FS", Kind = "firestop", Location = P(5, 0), FireRating = "2h", IsVerified = true } },
            });
            var r = PenetrationCalculator.Compute(s, Grid(0.1));
            Assert.Equal(1, r.Value.Value);
            Assert.Equal(1, (int)r.Evidence["confirmed_count"]);
            Assert.Equal(1, (int)r.Evidence["touch_count"]);
            Assert.Equal(MeasurementQuality.Estimated, r.Quality);
            // Empty key filters mean every run and barrier.
            Assert.Equal(1, PenetrationCalculator.Compute(s, Grid(0.1), runKeys: [], barrierKeys: []).Value.Value);
            // A zero-hour rating on the verified device is no protection.
            s.Protections[0].FireRating = "0hrs";
            Assert.Equal(0, (int)PenetrationCalculator.Compute(s, Grid(0.1)).Evidence["confirmed_count"]);
        }
    }
}
