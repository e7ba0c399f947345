/*
 * Holds reviewer-confirmed per-room legal inputs (ceiling height, daylight and ventilation
 * percentages) and curtain-wall panel openability choices, and turns them into measurements. A
 * saved configuration applies only while its document, phase and SHA-256 fingerprint still match a
 * full extraction of the model. Resolve returns the confirmed rows by room key,
 * ResolvePanelOpenings maps panel keys to openability, and Measurement wraps one row and measure
 * with review evidence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Spatial;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Relations
{
    public sealed class RoomLegalInput
    {
        public string RoomKey { get; set; } = "";
        public double? CeilingHeight { get; set; }
        public double? DaylightPercent { get; set; }
        public double? VentilationPercent { get; set; }
        public Dictionary<string, string> TargetSources { get; set; } = new Dictionary<string, string>();
        public string Evidence { get; set; } = "";
        public bool Confirmed { get; set; }
        public bool? IsHabitable { get; set; }
        public bool? IsDaylightRequired { get; set; }
        public bool? IsVentilationRequired { get; set; }
        /// <summary>
        /// Percentages become ratios: DaylightPercent 12.5 gives 0.125. A null input, or a measure
        /// other than the three supported ids, yields null.
        /// </summary>
        public double? Value(string measure) => measure switch {
            "room.legal_ceiling_height" => CeilingHeight, "room.legal_daylight_ratio" => DaylightPercent / 100.0,
            "room.legal_ventilation_ratio" => VentilationPercent / 100.0, _ => null
        };
        /// <summary>
        /// Only confirmed rows are checked. Any present value that fails UnitConverter.IsFinite or
        /// is negative makes the row invalid, while null values pass.
        /// </summary>
        public string? Error() => Confirmed && new[] { CeilingHeight, DaylightPercent, VentilationPercent }.Any(v => v.HasValue && (!UnitConverter.IsFinite(v.Value) || v < 0)) ? "0 이상인 유한한 측정값을 입력하세요." : null;
    }
    /// <summary>
    /// Records one reviewer decision marking all panels of one panel type in one room as openable
    /// or not.
    /// </summary>
    public sealed class PanelTypeOpeningInput { public string RoomKey { get; set; } = ""; public string TypeKey { get; set; } = ""; public string Fingerprint { get; set; } = ""; public bool IsOpenable { get; set; } public string Reviewer { get; set; } = ""; public DateTime SavedAtUtc { get; set; } }

    public sealed class RoomLegalRevision
    {
        public DateTime SavedAtUtc { get; set; }
        public string Reviewer { get; set; } = "";
        public string Fingerprint { get; set; } = "";
        public List<RoomLegalInput> Rooms { get; set; } = new List<RoomLegalInput>();
        public List<PanelTypeOpeningInput> PanelOpenings { get; set; } = new List<PanelTypeOpeningInput>();
    }

    public sealed class RoomLegalInputConfiguration
    {
        public double DefaultOpenablePercent { get; set; } = 25;
        public string DocumentId { get; set; } = "";
        public string Phase { get; set; }
        public string Fingerprint { get; set; } = "";
        public string Reviewer { get; set; } = "";
        public DateTime SavedAtUtc { get; set; }
        public List<RoomLegalInput> Rooms { get; set; } = new List<RoomLegalInput>();
        public List<RoomLegalRevision> History { get; set; } = new List<RoomLegalRevision>();
        public List<PanelTypeOpeningInput> PanelOpenings { get; set; } = new List<PanelTypeOpeningInput>();
        public static bool Supports(string measure) => measure is "room.legal_ceiling_height" or "room.legal_daylight_ratio" or "room.legal_ventilation_ratio";
        public static string ComputeFingerprint(ExtractModel model)
        {
            // Elements are sorted by key with ordinal comparison, so extraction order does not
            // change the hash. Parameters, params and UnitKey are removed and each dimension's
            // snapshot_id is nulled, which keeps those fields out of the hash.
            var elements = model.Rooms.Cast<ElementInfo>().Concat(model.Windows).Concat(model.Walls).Concat(model.BuildingParts)
                .Concat(model.Doors.Where(d => d.Dimensions.Any(m => m.MeasureId is "door.daylight_area" or "door.openable_area"))).OrderBy(e => e.Key.ToString(), StringComparer.Ordinal)
                .Select(e => { var j = JObject.FromObject(e); j.Remove("Parameters"); (j["Dimensions"]?.Children() ?? Enumerable.Empty<JToken>()).ToList().ForEach(m => m["snapshot_id"] = null); j.Remove("params"); j.Remove("UnitKey"); return j; }).ToList();
            var payload = JsonConvert.SerializeObject(new { documentId = model.Project.DocumentId, phase = model.Project.Phase, extractedCategories = model.Project.LinkCount, extractedMeasures = model.Project.LinkLoaded, elements, levels = model.Levels.OrderBy(l => l.ElementId).ThenBy(l => l.Name, StringComparer.Ordinal), surfaces = model.SpatialGeometry?.FinishSurfaces?.Select(f => new { f.Key, f.Role, f.Kind, f.A, f.B, f.C }) });
            using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", "");
        }
        /// <summary>
        /// A partial extraction, one with ExtractedCategories or ExtractedMeasures set, never
        /// matches. The fingerprint is recomputed from the model on each call.
        /// </summary>
        public bool Matches(ExtractModel model) => DocumentId == model.Project.DocumentId && Phase == model.Project.Phase && model.Project.ExtractedCategories is null && model.Project.ExtractedMeasures is null && Fingerprint == ComputeFingerprint(model);
        public Dictionary<string, RoomLegalInput> Resolve(ExtractModel model, out string? warning)
        {
            warning = null; var resolved = new Dictionary<string, RoomLegalInput>();
            // Checks run in order and the first failure returns an empty map with its warning, so
            // one bad row withholds every row. An empty input list returns an empty map with no
            // warning.
            if (Rooms.Count == 0) return resolved;
            if (!Matches(model)) { warning = "천장·채광·환기 입력의 모델·공정이 변경됐습니다. 실별 입력을 다시 확인하세요."; return resolved; }
            if (SavedAtUtc == default || string.IsNullOrWhiteSpace(Reviewer)) { warning = "3종 검사 입력의 확인 이력이 없습니다."; return resolved; }
            // Each saved row must name a room present in the model, pass Error, and have a room
            // key no other row uses.
            var keys = new HashSet<string>(model.Rooms.Select(r => r.Key.ToString())); if (Rooms.Any(r => !keys.Contains(r.RoomKey) || r.Error() is not null) || Rooms.GroupBy(r => r.RoomKey).Any(g => g.Count() > 1)) { warning = "3종 검사 입력에 누락·중복·잘못된 값이 있습니다. 실별 입력을 확인하세요."; return resolved; }
            // Unconfirmed rows pass the checks above but are left out, so their rooms get no
            // entry.
            foreach (var r in Rooms.Where(r => r.Confirmed)) resolved[r.RoomKey] = r;
            return resolved;
        }
        public Dictionary<string, bool> ResolvePanelOpenings(ExtractModel model, out string? warning)
        {
            warning = null; var r = new Dictionary<string, bool>(StringComparer.Ordinal); if (PanelOpenings.Count == 0) return r;
            // Panel choices need RelationsIncluded set to true and a full extraction; otherwise
            // none are applied.
            if (model.Project.RelationsIncluded != true || model.Project.ExtractedCategories is not null || model.Project.ExtractedMeasures is not null) { warning = "커튼월 개폐 지정을 적용하려면 현재 모델의 전체 관계 추출이 필요합니다."; return r; }
            var groups = PanelOpeningTypes.Groups(model);
            foreach (var row in PanelOpenings)
            {
                // SingleOrDefault throws if two groups share the same room and type key.
                var g = groups.SingleOrDefault(x => x.RoomKey == row.RoomKey && x.TypeKey == row.TypeKey);
                // Unlike Resolve, a failing row is only skipped with a warning, and the remaining
                // rows still apply.
                if (g is null || !g.Matches(row) || PanelOpenings.Count(p => p.RoomKey == row.RoomKey && p.TypeKey == row.TypeKey) != 1) { warning = "일부 커튼월 개폐 유형 지정에 모델 변경·중복·확인 이력 누락이 있습니다. 저장된 지정은 보존되며 재확인 전에는 적용하지 않습니다."; continue; }
                // Each panel in the group gets the row's flag under its key string, and a panel
                // key reached again by a later row is overwritten.
                foreach (var p in g.Panels) r[p.Key.ToString()] = row.IsOpenable;
            }
            return r;
        }
        /// <summary>
        /// Value carries the ratio while RawValue keeps the entered percent or height. Quality is
        /// Missing when the ratio or height is null. The evidence records the configuration's
        /// reviewer, save time and fingerprint, not per-row ones.
        /// </summary>
        public Measurement Measurement(RoomLegalInput row, string measure, ExtractModel model) => new()
        {
            MeasureId = measure, SubjectKey = row.RoomKey, Value = row.Value(measure), Unit = measure == "room.legal_ceiling_height" ? "m" : "number", RawValue = measure == "room.legal_ceiling_height" ? row.CeilingHeight : measure == "room.legal_daylight_ratio" ? row.DaylightPercent : row.VentilationPercent,
            RawUnit = measure == "room.legal_ceiling_height" ? "m" : "%", Quality = row.Value(measure) is null ? MeasurementQuality.Missing : MeasurementQuality.Validated, Source = MeasurementSource.UserConfirmed,
            SnapshotId = model.SnapshotId, SourceElementKeys = new List<string> { row.RoomKey }, Evidence = new JObject { ["source"] = "room_legal_inputs", ["reviewer"] = Reviewer,
            ["confirmed_at_utc"] = SavedAtUtc, ["reference"] = row.Evidence, ["fingerprint"] = Fingerprint,
            ["conversion"] = measure == "room.legal_ceiling_height" ? "m" : "percent / 100" }
        };
    }
}
