/*
 * Derives per-floor quantities and counts the stair shafts that lead from a floor to an egress
 * floor. Populate runs over the extracted model and writes story number, habitable area and
 * household count into each floor's Dimensions, keeping values already set there.
 * ResolveDirectStairs answers a single measure request. It reads the validated egress flag of
 * every floor through Fact, places each stair at its plan centroid, and merges stairs within
 * ShaftRadiusMeters into shafts. It then searches each shaft for an unbroken path from the
 * requested floor to an egress floor.
 */
using BIMChecker.Core.Extract;
using BIMChecker.Core.Rules;
using BIMChecker.Core.Relations;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Measures;
public static class FloorEgress
{
    public const string StoryNumber = "floor.story_number";
    public const string HabitableArea = "floor.habitable_area";
    public const string HouseholdCount = "floor.household_count";
    public const string EgressFlag = "floor.is_egress";
    public const string DirectStairs = "stair.direct_count";
    public const double ShaftRadiusMeters = 2.5;
    private const string ReasonCodeMissingRelation = "MissingRelation";
    public static void Populate(ExtractModel model)
    {
        // Numbers only above-grade floors with at least one room of positive area, from 1 upward
        // by elevation. For example, floors at 0, 3 and 6 m with rooms only at 0 and 6 m get 1 and
        // 2, and the 3 m floor gets no number.
        var numbers = model.Floors.Where(f => !f.IsBelowGrade && model.Rooms.Any(r => r.LevelKey?.ToString() == f.Key.ToString() && r.Area > 0)).OrderBy(f => f.Elevation).Select((f,index)=>(f,index+1)).ToDictionary(x=>x.f.Key.ToString(),x=>x.Item2);
        foreach (var floor in model.Floors)
        {
            var key = floor.Key.ToString();
            Add(StoryNumber,"ea",numbers.TryGetValue(key,out var value)?value:null,"floor_story_order",new JObject{["method"]="Room이 있는 지상 레벨을 낮은 순서로 센 참고값",["below_grade"]=floor.IsBelowGrade},"StoryNumberFromLevelOrderUnconfirmed");
            var rooms=model.Rooms.Where(r=>r.LevelKey?.ToString()==key&&r.Area>0).ToList();
            // Null when the floor has no room of positive area. Only rooms explicitly marked
            // habitable are summed, so unclassified rooms make the value a lower bound, possibly
            // 0.
            Add(HabitableArea,"m2",rooms.Count==0?null:rooms.Where(r=>r.IsHabitable==true).Sum(r=>r.Area),"floor_habitable_room_area",new JObject{["rooms"]=rooms.Count,["habitable_rooms"]=rooms.Count(r=>r.IsHabitable==true),["unclassified_rooms"]=rooms.Count(r=>r.IsHabitable==null),["note"]="거실로 명시 분류된 Room 면적의 합. 미분류 Room이 있으면 하한값입니다."},"HabitableRoomClassificationUnconfirmed");
            // Always null, so this measure is always recorded as Missing.
            Add(HouseholdCount,"ea",null,"floor_household_count",new JObject{["note"]="층별 세대수는 모델 파라미터나 사용자 확인값으로 입력합니다."},"");
            void Add(string id,string unit,double? value,string calculator,JObject evidence,string reason)
            {
                // Keeps an existing entry that has a value or is Conflicting. Otherwise it
                // replaces all earlier entries for the id, such as an earlier Missing, with one
                // new measurement.
                if(floor.Dimensions.Any(d=>d.MeasureId==id && (d.Value is not null || d.Quality==MeasurementQuality.Conflicting))) return;
                floor.Dimensions.RemoveAll(d=>d.MeasureId==id);
                floor.Dimensions.Add(new Measurement{MeasureId=id,SubjectKey=key,Unit=unit,Value=value,RawValue=value,RawUnit=unit,SnapshotId=model.SnapshotId,Quality=value is null?MeasurementQuality.Missing:MeasurementQuality.Estimated,Source=MeasurementSource.Relation,CalculatorId=calculator,CalculatorVersion="1.0",SourceElementKeys={key},Evidence=evidence,Reasons={value is null?"FloorQuantityNotAvailable":reason}});
            }
        }
    }
    /// <summary>
    /// Returns a value only when it is Validated. A user value from DimensionValues.User takes
    /// precedence, then the first validated entry among the floor's dimensions and condition facts.
    /// </summary>
    private static double? Fact(FloorInfo floor,string id,string unit,EvaluationContext context)
    {
        // Keeps the model and project but declares only the requested measure and its unit.
        var measured=new EvaluationContext{Model=context.Model,Project=context.Project,Package=new RulePackage{Measures={new MeasureDefinition{MeasureId=id,CanonicalUnit=unit}}}};
        var value=DimensionValues.User(new MeasureRequest{Subject=floor,MeasureId=id},measured)
            ?? floor.Dimensions.Concat(floor.ConditionFacts??new List<Measurement>()).FirstOrDefault(m=>m.MeasureId==id&&m.Quality==MeasurementQuality.Validated&&m.Value is not null);
        // Only Validated values count, so user or model values of other quality are ignored.
        return value is null || value.Quality!=MeasurementQuality.Validated?null:value.Value;
    }
    public static Measurement ResolveDirectStairs(MeasureRequest request,EvaluationContext context)
    {
        // Starts as Missing and is returned unchanged when the subject is not a floor.
        var result=Measurement.Missing(DirectStairs,request.Subject?.Key.ToString() ?? "project",ReasonCodeMissingRelation);
        result.Unit="ea"; result.Source=MeasurementSource.Relation; result.CalculatorId="floor_direct_stair_shafts"; result.CalculatorVersion="1.0"; result.SnapshotId=context.Model.SnapshotId;
        if(request.Subject is not FloorInfo floor) return result;
        // A floor counts as an egress floor only when its validated flag equals 1.
        var eligible=new HashSet<string>(context.Model.Floors.Where(f=>Fact(f,EgressFlag,"number",context)==1).Select(f=>f.Key.ToString()));
        if(eligible.Count==0){result.Reasons=new(){"EgressFloorNotConfirmed"};return result;}
        var start=floor.Key.ToString(); var graph=StairFloorGraph.Build(context.Model); var located=new List<(StairFloorReference reference,double x,double y)>(); var unresolved=new List<string>();
        // Each stair reference is placed at the mean of all projected path points of its stair.
        // Single expects exactly one stair per key.
        foreach(var reference in graph.References){var points=context.Model.Stairs.Single(s=>s.Key.ToString()==reference.StairKey).Runs.SelectMany(r=>r.ProjectedPath).SelectMany(p=>p).ToList();
            // Stairs without points or with non-finite coordinates are listed as unresolved and
            // left out of the shafts.
            if(points.Count==0||points.Any(p=>!UnitConverter.IsFinite(p.X)||!UnitConverter.IsFinite(p.Y))){unresolved.Add(reference.StairKey);continue;} located.Add((reference,points.Average(p=>p.X),points.Average(p=>p.Y)));}
        var shaft=Enumerable.Range(0,located.Count).ToArray();
        // Union-find root lookup with path halving.
        int Find(int i){while(shaft[i]!=i)i=shaft[i]=shaft[shaft[i]];return i;}
        // Merging is transitive. If A–B and B–C are 2 m apart but A–C is 4 m, all three still form
        // one shaft.
        for(int i=0;i<located.Count;i++)for(int j=i+1;j<located.Count;j++)
            if(Math.Sqrt(Math.Pow(located[i].x-located[j].x,2)+Math.Pow(located[i].y-located[j].y,2))<=ShaftRadiusMeters)shaft[Find(i)]=Find(j);
        var shafts=new JArray();var confirmed=0;
        foreach(var group in Enumerable.Range(0,located.Count).GroupBy(Find))
        {var refs=group.Select(i=>located[i].reference).ToList();var seen=new HashSet<string>{start};var queue=new Queue<string>();queue.Enqueue(start);
            // Breadth-first search that treats each stair in the shaft as an undirected link
            // between its base and top levels. It succeeds at once if the start floor is itself an
            // egress floor.
            bool reaches=eligible.Contains(start);while(queue.Count>0&&!reaches){var current=queue.Dequeue();foreach(var e in refs.Where(e=>e.BaseLevelKey==current||e.TopLevelKey==current)){var next=e.BaseLevelKey==current?e.TopLevelKey:e.BaseLevelKey;if(eligible.Contains(next)){reaches=true;break;}if(seen.Add(next))queue.Enqueue(next);}}
            var servesFloor=refs.Any(e=>e.BaseLevelKey==start||e.TopLevelKey==start);
            // A shaft counts only if it also connects to the requested floor.
            if(reaches&&servesFloor)confirmed++;
            // Coordinates are those of the group's first stair, rounded to 3 decimals.
            shafts.Add(new JObject{["stairs"]=new JArray(refs.Select(e=>e.StairKey)),["x"]=Math.Round(located[group.First()].x,3),["y"]=Math.Round(located[group.First()].y,3),["serves_floor"]=servesFloor,["reaches_egress_floor"]=reaches&&servesFloor});}
        result.Value=confirmed;result.RawValue=confirmed;result.RawUnit="ea";result.Quality=MeasurementQuality.Estimated;result.Reasons=new(){"StairShaftGroupingAndEnclosureUnreviewed"};
        result.SourceElementKeys=located.Select(l=>l.reference.StairKey).Concat(new[]{start}).Distinct().ToList();
        // Unresolved stairs combine those reported by the graph with those that have no usable
        // points.
        result.Evidence=new JObject{["shafts"]=shafts,["egress_floors"]=new JArray(eligible),["shaft_radius_m"]=ShaftRadiusMeters,["unresolved_stairs"]=new JArray(graph.UnresolvedStairs.Concat(unresolved)),["note"]="평면 위치가 겹치는 계단을 한 계단실로 묶어 피난층까지 끊김 없이 이어지는 계단실 수를 센 참고값. 가위형 계단, 구획·내화 성능, 실제 통행 가능 여부는 확인하지 않습니다."};
        return result;
    }
}
