/*
 * Links rooms through doors. For each door, Build looks up its from-room and to-room identifiers
 * among rooms of the door's own document and link path. It records an edge when both sides resolve
 * to one distinct room each, and otherwise lists the door as unresolved.
 */
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;

namespace BIMChecker.Core.Relations
{
    public sealed class RoomDoorGraph
    {
        public List<RoomDoorEdge> Edges { get; set; } = new List<RoomDoorEdge>();
        public List<string> UnresolvedDoors { get; set; } = new List<string>();

        public static RoomDoorGraph Build(ExtractModel model)
        {
            // Rooms are grouped by document id, link path and UniqueId, so an identifier that
            // repeats within one document and link ends up as a group of two or more rooms.
            var rooms = model.Rooms.GroupBy(r => Qualify(r.Key, r.Key.UniqueId)).ToDictionary(g => g.Key, g => g.ToList());
            var graph = new RoomDoorGraph();
            foreach (var door in model.Doors)
            {
                var from = ResolveRoom(door.FromRoom, rooms, door);
                var to = ResolveRoom(door.ToRoom, rooms, door);
                // A door becomes unresolved rather than an edge when either side is null, matches
                // no room, matches more than one room, or resolves to the same room on both sides.
                if (from is null || to is null || from.Key.ToString() == to.Key.ToString())
                    graph.UnresolvedDoors.Add(door.Key.ToString());
                else graph.Edges.Add(new RoomDoorEdge { DoorKey = door.Key.ToString(), FromRoomKey = from.Key.ToString(), ToRoomKey = to.Key.ToString() });
            }
            return graph;
        }

        internal static string Qualify(ElementKey key, string uid) => $"{key.DocumentId}\n{key.LinkPath}\n{uid}";

        private static RoomInfo? ResolveRoom(string? uid, Dictionary<string, List<RoomInfo>> rooms, DoorInfo door) =>
            uid is not null && rooms.TryGetValue(Qualify(door.Key, uid), out var matches) && matches.Count == 1 ? matches[0] : null;
    }
}
