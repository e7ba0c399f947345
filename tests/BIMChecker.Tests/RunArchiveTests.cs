/*
 * Saves a RunArchive of the smoke run, with spatial geometry attached, and loads it back. It
 * checks that results, space boundaries, opening fire status and input declarations survive the
 * round trip. It then edits copies of the saved JSON and expects Load to refuse each one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Results;
using BIMChecker.Core.Spatial;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BIMChecker.Tests
{
    public class RunArchiveTests
    {
        [Fact]
        public void SaveLoad_KeepsRunAndSpatialModel_AndRefusesTamperedArchives()
        {
            var (package, model, project, run) = CheckEngineTests.SmokeRun();
            // The spatial snapshot shares the model's SnapshotId.
            model.SpatialGeometry = new SpatialSnapshot { SnapshotId = model.SnapshotId, ElevationBasis = "absolute" };
            model.SpatialGeometry.Spaces.Add(new SpaceGeometry { Key = "doc//R1", IsWalkable = true,
                Boundary = { new List<Pt> { new Pt(), new Pt { X = 4 }, new Pt { X = 4, Y = 3 } } } });
            // A fire door with a rating reads back as FireStatus.Confirmed.
            model.SpatialGeometry.Openings.Add(new OpeningGeometry { Key = "doc//D1", IsFireDoor = true, FireRating = "1h" });
            // Spaces are declared Complete, and StateOf must return that after loading.
            SpatialInputs.Declare(model.SpatialGeometry, SpatialInputs.Spaces, InputState.Complete, "test");
            var folder = Path.Combine(Path.GetTempPath(), "bimchecker-archive-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Save writes into the folder and returns the archive file's path, which Load
                // reads.
                var path = new RunArchive { Run = run, Snapshot = model, Context = project, Package = package }.Save(folder);
                var loaded = RunArchive.Load(path);
                Assert.Equal(run.Results.Count, loaded.Run.Results.Count);
                Assert.Equal(run.Results[0].Status, loaded.Run.Results[0].Status);
                var spatial = loaded.Snapshot.SpatialGeometry;
                // Boundary[0][1] is the second corner of the first ring, at X = 4.
                Assert.Equal(4, spatial.FindSpace("doc//R1").Boundary[0][1].X);
                Assert.Equal(FireStatus.Confirmed, spatial.FindOpening("doc//D1").FireDoorStatus);
                Assert.Equal(InputState.Complete, SpatialInputs.StateOf(spatial, SpatialInputs.Spaces));
                // FinishSurfaces was never set, and it stays null after the round trip.
                Assert.Null(spatial.FinishSurfaces);

                // A changed rule threshold breaks the package hash; a changed measured value breaks its record.
                void Tampered(Action<JObject> edit)
                {
                    // Each tampered copy starts from the saved file, so only one edit is tested at
                    // a time.
                    var json = JObject.Parse(File.ReadAllText(path));
                    edit(json);
                    var copy = Path.Combine(folder, "tampered.json");
                    File.WriteAllText(copy, json.ToString());
                    Assert.Throws<InvalidDataException>(() => RunArchive.Load(copy));
                }
                Tampered(j => j["Package"]["rules"][0]["threshold"] = 5);
                Tampered(j => j["Run"]["Results"][0]["measurement"]["value"] = 99);
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
