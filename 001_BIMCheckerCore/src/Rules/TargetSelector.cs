/*
 * Checks target filters, which are JSON objects mapping a supported field name to a string, a
 * non-empty string list or, for "is_" fields, a boolean. Validate reports every bad property, not
 * just the first. Matches gives a three-state answer. It returns false on the first field whose
 * value is known and differs, null when no field differs but at least one could not be resolved,
 * and true when all match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Measures;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Rules
{
    public static class TargetSelector
    {
        /// <summary>
        /// Every name starting with "is_" must be a boolean in a filter; all other names need
        /// strings.
        /// </summary>
        private static readonly string[] Fields = { "name", "room_name", "use", "level", "type_name", "family_name", "kind", "is_exterior", "is_structural", "stair_kind", "is_habitable", "is_daylight_required", "is_ventilation_required" };
        public static IEnumerable<string> Validate(JObject filter)
        {
            if (filter == null) yield break;
            foreach (var p in filter.Properties())
            {
                // A null filter yields no messages; an empty array is rejected like any non-string
                // value.
                if (!Fields.Contains(p.Name)) yield return "대상 필터 미지원: " + p.Name;
                else if (p.Name.StartsWith("is_")) { if (p.Value.Type != JTokenType.Boolean) yield return "필터 boolean 필요: " + p.Name; }
                else if (!(p.Value.Type == JTokenType.String || p.Value is JArray arr && arr.Count > 0 && arr.All(x => x.Type == JTokenType.String))) yield return "필터 문자열/목록 필요: " + p.Name;
            }
        }
        public static bool? Matches(BIMChecker.Core.Extract.ElementInfo element, JObject filter, MappingProfile profile = null, BIMChecker.Core.Relations.RoomLegalInput legal = null)
        {
            // No filter means every element is targeted.
            if (filter == null) return true;
            var unknown = false;
            foreach (var prop in filter.Properties())
            {
                // A field that does not apply to the element's type resolves to null and counts as
                // unknown, as "kind" does on a wall. Booleans become "True" or "False" and are
                // compared to the filter's boolean text ignoring case. For the legal flags,
                // legal's value is used whenever legal names a source for that flag. Otherwise
                // legal's non-null value is used, or else the room's own value.
                string value = prop.Name switch
                {
                    "name" => element.Name,
                    "room_name" => (element as BIMChecker.Core.Extract.RoomInfo)?.Name,
                    "use" => (element as BIMChecker.Core.Extract.RoomInfo)?.Use,
                    "level" => element.Level,
                    "type_name" => element.TypeName,
                    "family_name" => element.FamilyName,
                    "kind" => (element as BIMChecker.Core.Extract.DeviceInfo)?.Kind,
                    "stair_kind" => (element as BIMChecker.Core.Extract.StairInfo)?.StairKind,
                    "is_exterior" => (element as BIMChecker.Core.Extract.WallInfo)?.IsExterior.ToString(),
                    "is_structural" => (element as BIMChecker.Core.Extract.WallInfo)?.IsStructural.ToString(),
                    "is_habitable" => (legal == null || !legal.TargetSources.ContainsKey("habitable") ? legal?.IsHabitable ?? (element as BIMChecker.Core.Extract.RoomInfo)?.IsHabitable : legal.IsHabitable)?.ToString(),
                    "is_daylight_required" => (legal == null || !legal.TargetSources.ContainsKey("daylight") ? legal?.IsDaylightRequired ?? (element as BIMChecker.Core.Extract.RoomInfo)?.IsDaylightRequired : legal.IsDaylightRequired)?.ToString(),
                    "is_ventilation_required" => (legal == null || !legal.TargetSources.ContainsKey("ventilation") ? legal?.IsVentilationRequired ?? (element as BIMChecker.Core.Extract.RoomInfo)?.IsVentilationRequired : legal.IsVentilationRequired)?.ToString(),
                    _ => null
                };
                // For a room's use, a profile name entry matching the room's name makes the use
                // come from the room name instead of the stored Use. Other fields pass through the
                // profile lookup, with room_name looked up as "name".
                if (prop.Name == "use" && element is BIMChecker.Core.Extract.RoomInfo room && profile != null && (profile.Names?.Any(n => n.Category == element.Category && n.Field == "use" && string.Equals(n.Original, room.Name, StringComparison.OrdinalIgnoreCase)) ?? false))
                    value = NameDictionary.Resolve(profile, element.Category, "use", room.Name);
                else value = NameDictionary.Resolve(profile, element.Category, prop.Name == "room_name" ? "name" : prop.Name, value);
                // An unresolved field does not stop the loop, so a later mismatch still returns
                // false. For example, a blank level with a use that does not match gives false,
                // while the same blank level with a matching use gives null.
                if (string.IsNullOrWhiteSpace(value)) { unknown = true; continue; }
                var expected = prop.Value is JArray attrs ? attrs.Select(v => v.ToString()) : new[] { prop.Value.ToString() };
                // A list matches when any one of its values equals the element's value, ignoring
                // case.
                if (!expected.Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase))) return false;
            }
            return unknown ? null : (bool?)true;
        }
    }
}
