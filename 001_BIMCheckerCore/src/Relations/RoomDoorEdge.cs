/*
 * Records a door connecting two rooms, directed from one room key to another.
 */
namespace BIMChecker.Core.Relations
{
    public sealed class RoomDoorEdge
    {
        public string DoorKey { get; set; } = "";
        public string FromRoomKey { get; set; } = "";
        public string ToRoomKey { get; set; } = "";
    }
}
