/*
 * Fills in the model's derived measurements. Each eligible floor, window and site record is passed
 * through Refresh, which keeps any settled result and otherwise stores one fresh result per
 * measure id; other populators run between these steps. Label and MissingDetail map measure ids to
 * display text. IncrementalMeasurementCache keeps measurements as JSON keyed by a SHA-256 of an
 * input string, evicts oldest-first within count and size limits, and uses a generation counter so
 * Clear discards computations still in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using Newtonsoft.Json;

namespace BIMChecker.Core.Measures;

public static class ImplementationMeasurements
{
    public static void Populate(ExtractModel model)
    {
        // The context carries only the model.
        var context = new EvaluationContext { Model = model };
        foreach (var floor in model.BuildingParts.Where(f => f.Category == "Floors" && f.Heating != null)) Refresh(floor, FloorHeatingResistance.MeasureId, FloorHeatingResistance.Resolve, context: context);
        foreach (var window in model.Windows.Where(w => w.FirefighterGlazing != null)) foreach (var id in new[] { "window.firefighter_glazing_utilization", "window.firefighter_float_thickness", "window.firefighter_strengthened_thickness" }) Refresh(window, id, FirefighterGlazing.Resolve, context: context);
        foreach (var window in model.Windows) FirefighterWindow.Populate(window, model.SnapshotId);
        FloorEgress.Populate(model); NorthDaylight.PopulateFacts(model);
        var site = model.ProjectQuantities;
        // Corner facts are populated before the Corners check and the site resolvers run.
        if (site != null) CornerBuildingLine.PopulateFacts(site, model.SnapshotId);
        // Site-level requests pass no subject, but the result is still stored on the site record.
        if (site != null && CornerBuildingLine.Corners(site).Any()) Refresh(site, "site.corner_encroachment", CornerBuildingLine.Resolve, context, true);
        if (site?.RoadBuildingLine != null) Refresh(site, "site.road_building_line_encroachment", RoadBuildingLine.Resolve, context, true);
        if (site?.NorthDaylight != null) { Refresh(site, "site.north_setback", NorthDaylight.ResolveLow, context, true); Refresh(site, "site.north_daylight_height_ratio", NorthDaylight.ResolveHigh, context, true); }
    }
    private static void Refresh(ElementInfo subject, string id, Func<MeasureRequest, EvaluationContext, Measurement> calculate, EvaluationContext context, bool project = false)
    {
        // An existing entry with a value, Conflicting quality or any reasons blocks recalculation;
        // calculators that set reasons on failure are therefore not retried.
        if (subject.Dimensions.Where(d => d.MeasureId == id).ToList().Any(d => d.Value != null || d.Quality == MeasurementQuality.Conflicting || d.Reasons.Count > 0)) return;
        var request = new MeasureRequest { MeasureId = id, Subject = project ? null : subject };
        // SubjectKey is set from the element because project requests carry a null subject.
        var measurement = calculate(request, context); measurement.SubjectKey = subject.Key.ToString();
        // Removing same-id entries first keeps at most one entry per measure id on the element.
        subject.Dimensions.RemoveAll(d => d.MeasureId == id); subject.Dimensions.Add(measurement);
    }
    public static string? Label(string id) => id switch
    {
        "site.corner_encroachment" => "가각 건축선 침범 깊이(바닥 투영 참고값)",
        "site.road_building_line_encroachment" => "도로 건축선 침범 깊이(바닥 투영 참고값)",
        "window.firefighter_glazing_utilization" => "진입창 개별 유리판·필름 기준 대비 최대 비율",
        "window.firefighter_float_thickness" => "진입창 플로트 유리판 최대 두께",
        "window.firefighter_strengthened_thickness" => "진입창 강화·배강도 유리판 최대 두께",
        "window.firefighter_glass_size_ratio" => "진입창 유리 크기 기준 대비 비율",
        "site.north_setback" => "높이 10m 이하 부분의 정북 방향 이격거리(참고값)",
        "site.north_daylight_height_ratio" => "높이 10m 초과 부분의 정북 이격거리 / (높이의 1/2) 최솟값",
        "stair.direct_count" => "피난층까지 이어지는 직통계단 수(계단실 기준 참고값)",
        "window.glass_pane_count" => "개별 유리판 수",
        "window.glass_float_pane_count" => "플로트 유리판 수",
        "window.glass_strengthened_pane_count" => "강화·배강도 유리판 수",
        _ => null
    };
    /// <summary>
    /// Gives null when the measurement has a value or its id is not listed.
    /// </summary>
    public static string? MissingDetail(Measurement measurement) => measurement.Value != null ? null : measurement.MeasureId switch
    {
        FloorHeatingResistance.MeasureId => "재료 열전도율·난방 및 슬래브 위치·요구 열관류율 확인 필요",
        "site.corner_encroachment" => "모퉁이 도로 경계선·너비·건물 형상 확인 필요",
        "site.road_building_line_encroachment" => "도로 기준선·대지 방향·소요폭·반대편 조건 확인 필요",
        "window.firefighter_strengthened_thickness" or "window.firefighter_glazing_utilization" or "window.firefighter_float_thickness" => "유리판 종류·두께·구성 및 필름 정보 확인 필요",
        "window.firefighter_sill_height" => "실내 마감바닥 기준 창 하단 높이 확인 필요",
        _ => null
    };
}

/// <summary>
/// A thread-safe memo of measurements, stored as serialized JSON so that each caller receives its
/// own copy.
/// </summary>
public sealed class IncrementalMeasurementCache
{
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _values = new();
    private readonly Queue<string> _order = new();
    public long Hits { get; private set; }
    public long Misses { get; private set; }
    public Measurement Get(string input, Func<Measurement> factory)
    {
        string key;
        using (var sha = SHA256.Create()) key = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(input)));
        long generation;
        // The generation is captured so a Clear during the factory call stops a stale result from
        // being stored.
        lock (_gate) { generation = _generation; if (_values.TryGetValue(key, out var cached)) { Hits++; return JsonConvert.DeserializeObject<Measurement>(cached)!; } Misses++; }
        // The factory runs outside the lock, so concurrent misses on one key may both compute; the
        // ContainsKey check keeps the first stored result.
        var json = JsonConvert.SerializeObject(factory());
        lock (_gate)
        {
            // Results over 65,536 characters are returned but never cached.
            if (generation == _generation && json.Length <= 65_536 && !_values.ContainsKey(key))
            {
                // Evicts oldest keys until the cache is under 512 entries and the new JSON fits
                // within 2 MiB of total characters; at 512 entries, one key is evicted.
                while (_order.Count > 0 && (_values.Count >= 512 || _characters + json.Length > 2 * 1024 * 1024)) { var old = _order.Dequeue(); _characters -= _values[old].Length; _values.Remove(old); }
                _values.Add(key, json); _order.Enqueue(key); _characters += json.Length;
            }
        }
        return JsonConvert.DeserializeObject<Measurement>(json)!;
    }
    private int _characters;
    private long _generation;
    /// <summary>
    /// Raising the generation invalidates any Get whose factory is still running.
    /// </summary>
    public void Clear() { lock (_gate) { _generation++; _values.Clear(); _order.Clear(); _characters = 0; Hits = Misses = 0; } }
}
