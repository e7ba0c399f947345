/*
 * Decides, for each room, whether it is a candidate target for habitable, daylight and ventilation
 * checks, and returns a nullable flag plus an evidence string. Suggest classifies one room from
 * its explicit Use, or from its Name when there is no Use. Build applies Suggest to every room of
 * a model. For one confirmed building use only, it also turns supporting spaces into exclusion
 * candidates when they are linked by a door or passable opening to another candidate room on a
 * floor that has a habitable room. Resolve merges a suggestion with the model's own flags and
 * saved user choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Rules;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Spatial;

namespace BIMChecker.Core.Relations;

public static class RoomTargetSuggestion
{
    /// <summary>
    /// Each flag is resolved on its own, in this priority: saved user choice, then the model's
    /// flag, then the suggestion. A saved entry counts when its value is non-null or its
    /// TargetSources holds the key, so a user who deliberately left a flag empty keeps null instead
    /// of falling through to the model. The source label of each flag is recorded under the same
    /// key.
    /// </summary>
    public static RoomLegalInput Resolve(RoomInfo room, RoomLegalInput? saved, (bool? Value, string Evidence)? suggestion = null)
    {
        // Callers that already ran Build pass its entry here; otherwise the room is classified on
        // its own, with no adjacency evidence.
        var hint = suggestion ?? Suggest(room);
        bool? Pick(bool? stored, bool? model, string key) => saved != null && (stored != null || saved.TargetSources.ContainsKey(key)) ? stored : model ?? hint.Value;
        string Source(bool? stored, bool? model, string key) => saved != null && (stored != null || saved.TargetSources.ContainsKey(key)) ? "저장된 사용자 지정" : model == null ? hint.Evidence : "모델 명시값";
        return new RoomLegalInput
        {
            RoomKey = room.Key.ToString(),
            IsHabitable = Pick(saved?.IsHabitable, room.IsHabitable, "habitable"),
            IsDaylightRequired = Pick(saved?.IsDaylightRequired, room.IsDaylightRequired, "daylight"),
            IsVentilationRequired = Pick(saved?.IsVentilationRequired, room.IsVentilationRequired, "ventilation"),
            TargetSources = { ["habitable"] = Source(saved?.IsHabitable, room.IsHabitable, "habitable"), ["daylight"] = Source(saved?.IsDaylightRequired, room.IsDaylightRequired, "daylight"), ["ventilation"] = Source(saved?.IsVentilationRequired, room.IsVentilationRequired, "ventilation") }
        };
    }

    /// <summary>
    /// Returns one entry per distinct room key. Rooms that share a key collapse into a single null
    /// entry. Only rooms with a unique key take part in the adjacency analysis.
    /// </summary>
    public static Dictionary<string, (bool? Value, string Evidence)> Build(ExtractModel model, ProjectContext? project)
    {
        var groups = model.Rooms.GroupBy(r => r.Key.ToString()).ToList();
        var uniqueRooms = groups.Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        var result = groups.ToDictionary(g => g.Key, g => g.Count() == 1 ? Suggest(g.Single()) : (null as bool?, "미확인 · 중복 Room 식별값"));
        // Do not send rooms through adjacency/door analysis until the building use has been confirmed.
        if (project?.BuildingUse != "단독주택" || project.Estimated.Contains("use") || project.Approximate.Contains("use") || project.Estimated.Contains("building_use") || project.Approximate.Contains("building_use"))
            return result;
        // Exclude rooms without a valid floor boundary instead of inferring an empty adjacency list.
        var valid = uniqueRooms.Values.Where(HasBoundary).ToDictionary(r => r.Key.ToString());
        // Candidates are suggested habitable rooms and recognised supporting spaces, minus use
        // conflicts; Connect ignores doors that lead to any other room.
        var candidates = valid.Values.Where(r => { var suggestion = Suggest(r); return !r.UseConflict && (suggestion.Value == true || SupportingUse(r) != null); }).ToList();
        var adjacent = candidates.ToDictionary(r => r.Key.ToString(), _ => new HashSet<string>());
        // Picks one representative habitable room per floor tuple, the one with the ordinally
        // smallest key, so the evidence text is stable. Rooms the model marks as non-habitable are
        // left out.
        var habitableByFloor = candidates.Where(r => Suggest(r).Value == true && r.IsHabitable != false)
            .GroupBy(Floor)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => r.Key.ToString(), StringComparer.Ordinal).First());
        // Adds an undirected edge only when both ends are distinct candidates with the same floor
        // tuple and unit, and the first room has a non-blank level. Rooms with no level therefore
        // never gain neighbours.
        void Connect(string? from, string? to)
        {
            if (from == null || to == null || from == to || !adjacent.ContainsKey(from) || !adjacent.ContainsKey(to)) return;
            var a = valid[from]; var b = valid[to];
            var af = Floor(a); var bf = Floor(b);
            if (af.Item1 != bf.Item1 || af.Item2 != bf.Item2 || af.Item3 != bf.Item3 || af.Item4 != bf.Item4 || string.IsNullOrWhiteSpace(a.LevelKey?.UniqueId ?? a.Level) || !string.Equals(a.UnitKey ?? "", b.UnitKey ?? "", StringComparison.Ordinal)) return;
            adjacent[from].Add(to); adjacent[to].Add(from);
        }
        // When the model says relations were not extracted, no edges exist. Supporting rooms with
        // valid boundaries and no model habitable flag then end up unknown.
        if (model.Project.RelationsIncluded != false)
        {
            foreach (var door in model.Doors) Connect(ResolveRoom(door, door.FromRoom), ResolveRoom(door, door.ToRoom));
            if (model.SpatialGeometry != null)
                foreach (var opening in model.SpatialGeometry.Openings.Where(o => o.IsPassable && o.Width > 0))
                    Connect(opening.FromSpaceKey, opening.ToSpaceKey);
        }
        // Door room ids are bare unique ids, so the key borrows the door's document id and link
        // path; a door links rooms of its own document and link only.
        string? ResolveRoom(DoorInfo door, string? uid) => string.IsNullOrWhiteSpace(uid) ? null : new ElementKey { DocumentId = door.Key.DocumentId, LinkPath = door.Key.LinkPath, UniqueId = uid }.ToString();
        foreach (var room in uniqueRooms.Values)
        {
            var supportingUse = SupportingUse(room);
            if (room.UseConflict || supportingUse == null) continue;
            var key = room.Key.ToString();
            // A model flag of true outranks a supporting-space name.
            if (room.IsHabitable == true) { result[key] = (true, "자동 추정 · 모델 거실 명시값에 따른 검사 대상 후보 (개별 대상값 우선)"); continue; }
            // Missing or invalid boundaries leave the room unknown, rather than treating it as a
            // room with no neighbours.
            if (model.Project.RoomBoundariesIncluded == false || !valid.ContainsKey(key)) { result[key] = (null, Suggest(room).Evidence + " · Room 경계·면적 확인 필요"); continue; }
            // The neighbour need not be the floor's habitable room. Any linked candidate is
            // enough, as long as some habitable room exists on the same floor tuple.
            if (!habitableByFloor.TryGetValue(Floor(room), out var habitable) ||
                !adjacent.TryGetValue(key, out var adjacentKeys) || adjacentKeys.Count == 0)
            {
                result[key] = (null, Suggest(room).Evidence + " · 같은 층 주거공간·문 연결 근거 부족");
                continue;
            }
            // Taking the ordinally first neighbour keeps the named door link deterministic.
            var adjacentRoom = uniqueRooms[adjacentKeys.OrderBy(k => k, StringComparer.Ordinal).First()];
            var byUse = !room.UseInferredFromName && !string.IsNullOrWhiteSpace(room.Use);
            // False here means only an automatic exclusion candidate, and the evidence says so.
            result[key] = (false, "자동 추정 · 단독주택 부속공간: " + supportingUse + " · " + (byUse ? "용도" : "이름") + ": " + (byUse ? room.Use : room.Name) + " · Room 경계·면적 · 같은 층 " + habitable.Name + " · 문 연결 " + adjacentRoom.Name + " (자동 제외 후보 · 법적 제외 미확정)");
        }
        return result;
    }
    /// <summary>
    /// Defines "same floor" as document, link path, level (its key, else its name, else empty) and
    /// unit. Rooms in one document that have no level and no unit all share one tuple.
    /// </summary>
    private static (string, string, string, string) Floor(RoomInfo room) => (room.Key.DocumentId, room.Key.LinkPath, room.LevelKey?.ToString() ?? room.Level ?? "", room.UnitKey ?? "");
    /// <summary>
    /// Needs a finite positive area and at least one ring. Every ring needs three or more finite
    /// points and a non-zero shoelace area taken relative to its first point. For the triangle
    /// (0,0),(1,0),(0,1) the terms sum to 1, so twice is 1 and passes 1e-8; a collinear ring sums
    /// to 0 and fails.
    /// </summary>
    private static bool HasBoundary(RoomInfo room) => UnitConverter.IsFinite(room.Area) && room.Area > 0 &&
        room.Boundary.Count != 0 && room.Boundary.All(ring =>
            // A ring without finite points or without enclosed area is not a room boundary.
            ring.Count >= 3 && !ring.Any(p => !UnitConverter.IsFinite(p.X) || !UnitConverter.IsFinite(p.Y) || !UnitConverter.IsFinite(p.Z)) &&
            Math.Abs(ring.Select((p, i) => new { p, n = ring[(i + 1) % ring.Count] }).Sum(s => (s.p.X - ring[0].X) * (s.n.Y - ring[0].Y) - (s.n.X - ring[0].X) * (s.p.Y - ring[0].Y))) is var twice && UnitConverter.IsFinite(twice) && twice > 1e-8);
    /// <summary>
    /// Uses the same Use-or-Name choice as Suggest. Runs of digits, underscores and hyphens become
    /// spaces, whitespace collapses, text is lowercased and trailing dots are removed, so
    /// "Bedroom_2" becomes "bedroom" and "Mech." becomes "mech".
    /// </summary>
    private static string Normalize(RoomInfo room)
    {
        var value = !room.UseInferredFromName && !string.IsNullOrWhiteSpace(room.Use) ? room.Use : room.Name;
        return Regex.Replace(Regex.Replace(value ?? "", @"[\d_\-]+", " ").Trim(), @"\s+", " ").ToLowerInvariant().TrimEnd('.');
    }
    /// <summary>
    /// Maps a normalised label to a supporting-space category by whole-string match; the first
    /// matching pattern wins, and anything else, kitchens included, returns null.
    /// </summary>
    private static string? SupportingUse(RoomInfo room)
    {
        var normalized = Normalize(room);
        if (Regex.IsMatch(normalized, @"^(욕실|화장실|((master|primary|guest) )?(bath|bathroom|bath room|wc|toilet|powder room))$")) return "욕실·화장실";
        if (Regex.IsMatch(normalized, @"^(현관|entry( hall)?|entrance( hall)?|foyer)$")) return "현관";
        if (Regex.IsMatch(normalized, @"^(복도|hall|hallway|corridor)$")) return "복도";
        if (Regex.IsMatch(normalized, @"^(세탁실|다용도실|laundry( room)?|utility room)$")) return "세탁·가사 공간";
        if (Regex.IsMatch(normalized, @"^(기계실|mech\.?|mechanical( room)?|plant room)$")) return "기계실";
        if (Regex.IsMatch(normalized, @"^(창고|수납실|드레스룸|linen( closet)?|closet|storage( room)?|store room|pantry)$")) return "수납·보관 공간";
        return null;
    }
    /// <summary>
    /// Never returns false: a recognised habitable label gives true and everything else gives null.
    /// A use conflict stops classification before any pattern is tried. Only Build produces false.
    /// </summary>
    public static (bool? Value, string Evidence) Suggest(RoomInfo room)
    {
        if (room.UseConflict) return (null, "명시 용도 파라미터 충돌 · 대상 판단 보류: " + room.Use);
        // An explicit Use takes precedence over the Name.
        var byUse = !room.UseInferredFromName && !string.IsNullOrWhiteSpace(room.Use);
        var label = byUse ? room.Use : room.Name;
        var normalized = Normalize(room);
        string? reason = null;
        if (Regex.IsMatch(normalized, @"^(거실|living( room)?|family room|lounge|great room)$")) reason = "거실";
        else if (Regex.IsMatch(normalized, "^(침실|안방|작은방|큰방|((master|primary|main|guest|children'?s|kids'?) )?(bedroom|bed room|bedrm|bdrm))$")) reason = "침실";
        else if (Regex.IsMatch(normalized, @"^(서재|study( room)?|home office)$")) reason = "서재";
        else if (Regex.IsMatch(normalized, @"^(식당|dining( room)?)$")) reason = "식당";
        else if (Regex.IsMatch(normalized, @"^(kitchen\s*(&|and|/)\s*dining( room)?|living( room)?\s*(&|and|/)\s*dining( room)?)$")) reason = "식사 공간을 포함한 복합 공간";
        if (reason != null) return (true, "자동 추정 · " + (byUse ? "용도" : "이름") + ": " + label + " → " + reason + " (검사 대상 후보)");
        var supporting = SupportingUse(room);
        // The kitchen label is added to the evidence text only. SupportingUse does not recognise
        // it, so Build never proposes excluding a kitchen.
        if (normalized == "kitchen" || normalized == "주방") supporting = "주방";
        return (null, "미확인 · " + (byUse ? "용도" : "이름") + ": " + label + (supporting == null ? " (대상 판단 근거 부족)" : " → " + supporting + " (거실 대상 여부 미확정 · 모델 대상값 또는 사용자 지정 필요)"));
    }
}
