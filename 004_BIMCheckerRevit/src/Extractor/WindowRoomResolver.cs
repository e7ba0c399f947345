/*
 * Finds the one extracted room a window belongs to and returns its unique id, with a note stating
 * how it was found or why not. Rooms outside the extracted set never count. When the phase-bound
 * room is unusable, four probe points around the window's center are tested, and only a single
 * distinct match is returned.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System.Linq;

namespace BIMChecker.Revit.Extractor;

/// <summary>
/// Resolves where a window sits. A phase-bound Room relationship is used
/// first; otherwise only measured locations near the window may propose a
/// relationship.
/// </summary>
internal static class WindowRoomResolver
{
    /// <param name="note">Resolution method disclosed with the result.</param>
    internal static string? Resolve(Document doc, FamilyInstance window,
        Phase phase, IEnumerable<string> extractedRooms, out string note)
    {
        note = "";
        var rooms = new HashSet<string>(extractedRooms);
        try
        {
            var bound = window.get_Room(phase);
            if (bound != null && rooms.Contains(bound.UniqueId))
            {
                note = "공정별 Room 속성으로 창 연결 보완";
                return bound.UniqueId;
            }

            var box = window.get_BoundingBox(null);
            if (box == null)
            {
                note = "창 형상 위치가 없어 Room 연결 보류";
                return null;
            }
            // The center is mapped through the box transform so the probes are in model
            // coordinates.
            var center = box.Transform.OfPoint((box.Min + box.Max) * 0.5);
            var host = window.Host as Wall;
            // For example, a 0.6 ft wall gives 0.3 + 0.328 ≈ 0.628 ft, just past each wall face;
            // with a non-wall host the offset is only the 0.1 m.
            var offset = (host?.Width ?? 0) / 2 + 0.32808398950131235; // 0.1 m in feet
            var normal = window.FacingOrientation.Normalize();
            var probes = new[]
            {
                center, center + normal * offset, center - normal * offset,
                center - XYZ.BasisZ * 0.49212598425196846 // 0.15 m in feet
            };
            // A set is used so that several probes landing in the same room count once. For
            // example, the center and inner probe both hitting room A still yield one match.
            var found = new HashSet<string>();
            foreach (var p in probes)
            {
                var r = doc.GetRoomAtPoint(p, phase);
                if (r != null && rooms.Contains(r.UniqueId)) found.Add(r.UniqueId);
            }
            if (found.Count == 1)
            {
                note = "창 인접 위치로 Room 연결 추정 (참고 계산)";
                return found.Single();
            }
            note = found.Count > 1
                ? "창 인접 위치가 여러 Room과 겹쳐 연결 보류"
                : "창 인접 위치에서 Room을 찾지 못함";
        }
        catch (System.Exception e)
        {
            // Any exception yields null, with its message kept in the note.
            note = "창 Room 연결 확인 실패: " + e.Message;
        }
        return null;
    }
}
