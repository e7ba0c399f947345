using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Spatial;
using Architecture = Autodesk.Revit.DB.Architecture;

namespace BIMChecker.Revit.Extractor;

/// <summary>
/// Fills the extraction model's spatial snapshot for one document of the walk (host or link).
/// It runs right after ExtractDocument for the same document, so it takes the rooms, doors, walls
/// and devices that pass the phase there, under the same element keys, and reads from the
/// document only the plan geometry those records lack. Coordinates are absolute metres after the
/// link transform.
/// </summary>
internal static class RevitSpatialExtractor
{
    public static void Append(Document current, string hostDocId, string linkPath, Transform transform,
        RevitLinkInstance? rootLink, Phase? phase, ExtractModel m)
    {
        var s = m.SpatialGeometry;
        if (s is null) return;
        s.ElevationBasis = "absolute";
        bool Here(ElementInfo e) => e.Key.DocumentId == hostDocId && e.Key.LinkPath == linkPath;
        string? LevelKey(ElementInfo e) => e.LevelKey?.ToString();

        // Spaces: one per extracted room; the boundary was already taken at the finish face.
        var roomKeys = new Dictionary<string, string>(StringComparer.Ordinal);
        var spaceIssues = new List<string>();
        foreach (var room in m.Rooms.Where(Here))
        {
            roomKeys[room.Key.UniqueId] = room.Key.ToString();
            var revitRoom = current.GetElement(room.Key.UniqueId) as Architecture.Room;
            double baseZ = (revitRoom?.Level?.ProjectElevation ?? 0) + (revitRoom?.BaseOffset ?? 0);
            s.Spaces.Add(new SpaceGeometry
            {
                Key = room.Key.ToString(), Name = room.Name, LevelKey = LevelKey(room),
                FloorElevation = M(transform.OfPoint(new XYZ(0, 0, baseZ)).Z),
                UnboundedHeight = revitRoom is null ? null : M(revitRoom.UnboundedHeight),
                Boundary = room.Boundary.Select(loop => loop.ToList()).ToList(),
                IsWalkable = true
            });
            if (room.Boundary.Count == 0) spaceIssues.Add($"Room {room.Key.ElementId}: 경계 없음");
        }
        // Rooms of another phase or design option are not part of this snapshot; an unplaced or
        // unenclosed room of this phase is a space the snapshot lacks.
        spaceIssues.AddRange(m.RoomDiagnostics.Where(r => r.Key.DocumentId == hostDocId && r.Key.LinkPath == linkPath
                && r.Code != "PhaseExcluded" && r.Code != "NonPrimaryOption")
            .Select(r => $"Room {r.Key.ElementId}: {r.Code}"));

        // Openings: a door is a segment of its nominal width on the wall line, centred on its
        // insertion point and running across its facing direction.
        var openingIssues = new List<string>();
        foreach (var door in m.Doors.Where(Here))
        {
            var element = current.GetElement(door.Key.UniqueId) as FamilyInstance;
            if (door.Location is null || element is null || door.Width <= 0)
            {
                openingIssues.Add($"Door {door.Key.ElementId}: 위치 또는 폭 없음");
                continue;
            }
            var facing = transform.OfVector(element.FacingOrientation);
            double length = Math.Sqrt(facing.X * facing.X + facing.Y * facing.Y);
            if (length < 1e-9) { openingIssues.Add($"Door {door.Key.ElementId}: 방향 없음"); continue; }
            double ux = -facing.Y / length, uy = facing.X / length, half = door.Width / 2;
            s.Openings.Add(new OpeningGeometry
            {
                Key = door.Key.ToString(), Kind = "door",
                Start = new Pt { X = door.Location.X - ux * half, Y = door.Location.Y - uy * half, Z = door.Location.Z },
                End = new Pt { X = door.Location.X + ux * half, Y = door.Location.Y + uy * half, Z = door.Location.Z },
                Width = door.Width,
                FromSpaceKey = door.FromRoom is not null && roomKeys.TryGetValue(door.FromRoom, out var from) ? from : null,
                ToSpaceKey = door.ToRoom is not null && roomKeys.TryGetValue(door.ToRoom, out var to) ? to : null,
                IsPassable = true,
                FireRating = door.FireRating
            });
        }

        // Barriers: each wall's location line.
        var barrierIssues = new List<string>();
        foreach (var wall in m.Walls.Where(Here))
        {
            if (current.GetElement(wall.Key.UniqueId) is not Wall element
                || element.Location is not LocationCurve line || line.Curve is null)
            {
                barrierIssues.Add($"Wall {wall.Key.ElementId}: 위치선 없음");
                continue;
            }
            var a = transform.OfPoint(line.Curve.GetEndPoint(0));
            var b = transform.OfPoint(line.Curve.GetEndPoint(1));
            s.Barriers.Add(new BarrierSegment
            {
                Key = wall.Key.ToString(), Kind = "wall",
                Start = new Pt { X = M(a.X), Y = M(a.Y), Z = M(a.Z) },
                End = new Pt { X = M(b.X), Y = M(b.Y), Z = M(b.Z) },
                Thickness = wall.Thickness, FireRating = wall.FireRating, LevelKey = LevelKey(wall)
            });
        }

        // Devices: sprinklers and alarm devices already carry an absolute location.
        foreach (var device in m.Devices.Where(d => Here(d) && d.Location is not null))
            s.Devices.Add(new DevicePoint
            {
                Key = device.Key.ToString(), Kind = device.Kind, Location = device.Location,
                LevelKey = LevelKey(device),
                SpaceKey = device.Room is not null && roomKeys.TryGetValue(device.Room, out var room) ? room : null
            });

        // Each document of the walk declares again; a Partial from an earlier document stays.
        Declare(s, SpatialInputs.Spaces, spaceIssues);
        Declare(s, SpatialInputs.Openings, openingIssues);
        Declare(s, SpatialInputs.Barriers, barrierIssues);
        Declare(s, SpatialInputs.Devices, new List<string>());
    }

    private static void Declare(SpatialSnapshot s, string input, List<string> issues)
    {
        var earlier = SpatialInputs.EntryOf(s, input);
        var state = issues.Count > 0 || earlier?.State == InputState.Partial ? InputState.Partial : InputState.Complete;
        SpatialInputs.Declare(s, input, state, "Revit 추출 (현재 공정)",
            (earlier?.Diagnostics ?? new List<string>()).Concat(issues));
    }

    private static double M(double ft) => Math.Round(UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Meters), 4);
}
