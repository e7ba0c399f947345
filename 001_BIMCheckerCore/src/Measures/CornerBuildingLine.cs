/*
 * Measures how far a building's ground-level plan reaches into the corner triangle cut off where
 * two roads meet, and counts corners per table case. BuildingFootprint.Build turns floor finish
 * triangles and wall barriers into plan polygons. CornerBuildingLine.Calculate derives a setback
 * and a table case for each road from the angle between the two road rays and their widths, giving
 * a cut line from Start to End. Resolve chains these steps: it solves each declared corner, builds
 * the footprint, clips every polygon to each corner triangle and reports the deepest point past
 * the line. PopulateFacts separately stores the per-case counts as condition facts.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using BIMChecker.Core.Extract; using BIMChecker.Core.Rules; using BIMChecker.Core.Spatial; using Newtonsoft.Json.Linq;
namespace BIMChecker.Core.Measures {
public sealed class BuildingFootprint {
 public List<List<Pt>> Polygons { get; } = new();
 public double? GroundElevation { get; private set; }
 public List<string> SourceKeys { get; } = new();
 public JObject Evidence { get; } = new();
 /// <summary>
 /// Returns null with reason naming the failing stage: GeometryMissing for an absent or stale
 /// snapshot, Incomplete for floors lacking faces or an empty result, Invalid for a non-finite
 /// triangle.
 /// </summary>
 public static BuildingFootprint? Build(ExtractModel model,out string reason){
  reason="BuildingFootprintGeometryMissing";
  var snap=model.SpatialGeometry; if(snap==null||snap.SnapshotId!=model.SnapshotId||snap.FinishSurfaces==null)return null;
  var keys=new HashSet<string>(model.BuildingParts.Where(f=>f.Category=="Floors").Select(f=>f.Key.ToString()));
  var faces=snap.FinishSurfaces.Where(f=>f.Role=="floor"&&keys.Contains(f.Key)).ToList();
  reason="BuildingFootprintIncomplete";
  // keys is a set, so a count below the raw floor count means duplicate floor keys. Every floor
  // key also needs at least one floor-role face.
  if(keys.Count==0||keys.Count!=model.BuildingParts.Count(f=>f.Category=="Floors")||keys.Any(k=>!faces.Any(f=>f.Key==k)))return null;
  // Ground is the lowest above-grade level. With no such level it stays null and no elevation
  // filtering happens.
  var levels=model.Levels.Where(l=>!l.IsBelowGrade).ToList(); double? ground=levels.Count==0?null:levels.Min(l=>l.Elevation);
  var bp=new BuildingFootprint(); int excluded=0,wallExcluded=0;
  foreach(var f in faces){
   var tri=new List<Pt>{f.A,f.B,f.C}; reason="BuildingFootprintInvalid"; if(!SpatialGeometry.AllFinite(tri))return null;
   // A triangle is dropped only when even its highest vertex is more than 1 cm below ground.
   if(ground!=null && tri.Max(p=>p.Z)<ground.Value-.01){excluded++;continue;}
   bp.Polygons.Add(tri); if(!bp.SourceKeys.Contains(f.Key))bp.SourceKeys.Add(f.Key);
  }
  int walls=0;
  foreach(var b in snap.Barriers.Where(b=>b.Kind=="wall")){
   // Walls topping out at most 5 cm above ground count as below grade. Walls with no top elevation
   // are always kept.
   if(ground!=null && b.TopElevation!=null && b.TopElevation.Value<=ground.Value+.05){wallExcluded++;continue;}
   var dx=b.End.X-b.Start.X; var dy=b.End.Y-b.Start.Y; var len=System.Math.Sqrt(dx*dx+dy*dy);
   if(!UnitConverter.IsFinite(len)||len<1e-8||!UnitConverter.IsFinite(b.Thickness)||b.Thickness<=0)continue;
   // (nx,ny) is the unit left normal scaled to half the thickness, so the four points form the
   // wall rectangle around its centreline. A wall from (0,0) to (4,0) that is 0.2 thick spans y =
   // -0.1 to 0.1.
   var nx=-dy/len*b.Thickness/2; var ny=dx/len*b.Thickness/2; var top=b.TopElevation??ground.GetValueOrDefault();
   bp.Polygons.Add(new List<Pt>{new(){X=b.Start.X+nx,Y=b.Start.Y+ny,Z=top},new(){X=b.End.X+nx,Y=b.End.Y+ny,Z=top},
    new(){X=b.End.X-nx,Y=b.End.Y-ny,Z=top},new(){X=b.Start.X-nx,Y=b.Start.Y-ny,Z=top}});
   if(!bp.SourceKeys.Contains(b.Key))bp.SourceKeys.Add(b.Key); walls++;
  }
  // The triangle loop left reason at Invalid, so it is reset before the empty check.
  reason="BuildingFootprintIncomplete"; if(bp.Polygons.Count==0)return null;
  // Floors and walls share Polygons, so the floor triangle count is derived by subtracting walls.
  bp.GroundElevation=ground; bp.Evidence["ground_level_elevation_m"]=ground; bp.Evidence["floor_triangles"]=bp.Polygons.Count-walls;
  bp.Evidence["wall_segments"]=walls; bp.Evidence["below_grade_floor_triangles_excluded"]=excluded; bp.Evidence["below_grade_wall_segments_excluded"]=wallExcluded;
  bp.Evidence["note"]="지상 바닥 상면과 벽체 중심선·두께의 평면 투영. 마감·돌출부·담장 외 구조물과 실제 지표면은 별도 검수.";
  return bp;
 }
 /// <summary>
 /// Clips one edge Sutherland–Hodgman style, keeping where a*x+b*y+c &gt;= 0. Clipping square
 /// (0,0),(2,0),(2,2),(0,2) with a=-1, b=0, c=1 gives (0,0),(1,0),(1,2),(0,2). New crossing points
 /// carry no Z.
 /// </summary>
 public static List<Pt> ClipHalfPlane(List<Pt> polygon,double a,double b,double c){
  var output=new List<Pt>();
  for(int i=0;i<polygon.Count;i++){
   var p=polygon[i];var q=polygon[(i+1)%polygon.Count];
   double pv=a*p.X+b*p.Y+c,qv=a*q.X+b*q.Y+c;
   if(pv>=0)output.Add(p);
   if((pv>=0)!=(qv>=0)){double t=pv/(pv-qv);output.Add(new Pt{X=p.X+(q.X-p.X)*t,Y=p.Y+(q.Y-p.Y)*t});}
  }
  return output;
 }
}
public sealed class CornerRoadData {
 public Pt Intersection { get; set; } = new(); public Pt RoadRayA { get; set; } = new(); public Pt RoadRayB { get; set; } = new();
 public double WidthA { get; set; } public double WidthB { get; set; } public List<string> SourceKeys { get; set; } = new(); public List<string> Issues { get; set; } = new();
}
public sealed class CornerLineResult { public double AngleDegrees{get;set;} public double SetbackA{get;set;} public double SetbackB{get;set;} public int CaseA{get;set;} public int CaseB{get;set;} public Pt Start{get;set;}=new(); public Pt End{get;set;}=new(); }
public static class CornerBuildingLine {
 public const string MeasureId="site.corner_encroachment"; public const string CalculatorId="site_corner_building_line"; public const string SeparatelyDesignatedFlag="site.building_line_separately_designated"; private const string FactCalculator="site_corner_table_cases";
 public static string CaseCountFact(int tableCase)=>"site.corner_case_"+tableCase+"_count";
 public static void PopulateFacts(ProjectQuantityInfo project,string snapshot){
  // Old facts are removed before the null check, so stale counts vanish when no counts can be
  // computed.
  project.ConditionFacts?.RemoveAll(f=>f.CalculatorId==FactCalculator);
  var counts=CaseCounts(project); if(counts==null)return; project.ConditionFacts??=new();
  // Adds one fact per case 1–8, including zero counts.
  for(int t=0;t<8;t++)project.ConditionFacts.Add(new Measurement{MeasureId=CaseCountFact(t+1),SubjectKey=project.Key.ToString(),SnapshotId=snapshot,Unit="ea",Value=counts[t],Quality=MeasurementQuality.Validated,Source=MeasurementSource.Geometry,CalculatorId=FactCalculator,CalculatorVersion="1.0",SourceElementKeys=Corners(project).SelectMany(c=>c.SourceKeys).Distinct().ToList(),Evidence=new(){["source"]="declared corner road rays and widths",["table"]="건축법 시행령 제31조제1항"}});
 }
 public static CornerLineResult? Calculate(CornerRoadData data){
  if(data.Issues.Count!=0||!Point(data.Intersection)||!Point(data.RoadRayA)||!Point(data.RoadRayB)||!Finite(data.WidthA)||!Finite(data.WidthB))return null;
  // Table rows cover only widths from 4 m up to but not including 8 m. Rounding snaps float noise,
  // so 5.9999999999 counts as 6.
  double wa=System.Math.Round(data.WidthA,9), wb=System.Math.Round(data.WidthB,9); if(wa<4||wa>=8||wb<4||wb>=8)return null;
  double ax=data.RoadRayA.X-data.Intersection.X,ay=data.RoadRayA.Y-data.Intersection.Y,bx=data.RoadRayB.X-data.Intersection.X,by=data.RoadRayB.Y-data.Intersection.Y;
  double la=System.Math.Sqrt(ax*ax+ay*ay),lb=System.Math.Sqrt(bx*bx+by*by); if(!Finite(la)||!Finite(lb)||la<1e-8||lb<1e-8)return null;
  ax/=la;ay/=la;bx/=lb;by/=lb;
  // Clamping keeps Acos from returning NaN when rounding pushes the dot product just past ±1.
  double angle=System.Math.Acos(System.Math.Max(-1,System.Math.Min(1,ax*bx+ay*by)))*180/System.Math.PI;
  // Acute corners use 4 m, 3 m or 2 m as both, one or neither road is at least 6 m wide. Other
  // corners use 3 m only when both are, else 2 m. Cases are 1–4 for acute corners and 5–8
  // otherwise.
  double Setback(double own,double other)=>angle<90?(own>=6&&other>=6?4:own<6&&other<6?2:3):(own>=6&&other>=6?3:2);
  int Case(double own,double other)=>(angle<90?1:5)+(own>=6?0:2)+(other>=6?0:1);
  // The local functions read angle when called, so snapping must precede them. 89.99999999 becomes
  // 90 and takes the non-acute rows.
  if(System.Math.Abs(angle-90)<1e-07)angle=90;if(System.Math.Abs(angle-120)<1e-07)angle=120;if(angle<1e-8||angle>=120)return null;
  double da=Setback(wa,wb),db=Setback(wb,wa);
  // At 90° with widths 7 and 5, both setbacks are 2. CaseA is 5+0+1=6 and CaseB is 5+2+0=7. Start
  // and End sit that far along rays A and B.
  return new CornerLineResult{AngleDegrees=angle,SetbackA=da,SetbackB=db,CaseA=Case(wa,wb),CaseB=Case(wb,wa),
   Start=new Pt{X=data.Intersection.X+ax*da,Y=data.Intersection.Y+ay*da},End=new Pt{X=data.Intersection.X+bx*db,Y=data.Intersection.Y+by*db}};
 }
 public static double? Encroachment(CornerRoadData data,CornerLineResult line,IEnumerable<Pt> vertices){
  var list=vertices.ToList();if(list.Count==0||list.Any(p=>!Point(p))||!Point(line.Start)||!Point(line.End))return null;
  double dx=line.End.X-line.Start.X,dy=line.End.Y-line.Start.Y,len=System.Math.Sqrt(dx*dx+dy*dy);if(!Finite(len)||len<1e-8)return null;
  double Signed(Pt p)=>(dx*(p.Y-line.Start.Y)-dy*(p.X-line.Start.X))/len;
  double cornerSide=Signed(data.Intersection);if(!Finite(cornerSide)||System.Math.Abs(cornerSide)<1e-8)return null;
  // Positive signed values lie on the corner's side of the line. The deepest vertex there is the
  // encroachment, floored at 0.
  double depth=list.Max(p=>Signed(p)*System.Math.Sign(cornerSide));
  return Finite(depth)?System.Math.Max(0,depth):null;
 }
 /// <summary>
 /// Returns true only for valid geometry lying beyond the table: a width of 8 m or more, or an
 /// angle of 120° or more. Callers skip these corners but treat a false alongside a failed
 /// Calculate as an error.
 /// </summary>
 public static bool OutsideTable(CornerRoadData data){
  if(data.Issues.Count!=0||!Finite(data.WidthA)||!Finite(data.WidthB)||!Point(data.Intersection)||!Point(data.RoadRayA)||!Point(data.RoadRayB))return false;
  double wa=System.Math.Round(data.WidthA,9),wb=System.Math.Round(data.WidthB,9);
  // Minor/sub-4 m case has no table row, and an extra table case cannot suppress a major-major row.
  if(wa<4||wb<4)return false; if(wa>=8||wb>=8)return true;
  double ax=data.RoadRayA.X-data.Intersection.X,ay=data.RoadRayA.Y-data.Intersection.Y,bx=data.RoadRayB.X-data.Intersection.X,by=data.RoadRayB.Y-data.Intersection.Y;
  double la=System.Math.Sqrt(ax*ax+ay*ay),lb=System.Math.Sqrt(bx*bx+by*by); if(!Finite(la)||!Finite(lb)||la<1e-8||lb<1e-8)return false;
  double angle=System.Math.Acos(System.Math.Max(-1,System.Math.Min(1,(ax*bx+ay*by)/(la*lb))))*180/System.Math.PI;
  return angle>=120-1e-07;
 }
 public static IEnumerable<CornerRoadData> Corners(ProjectQuantityInfo? project){
  // The primary corner comes first, then the additional ones. A null project yields nothing.
  if(project?.CornerRoad!=null)yield return project.CornerRoad;
  foreach(var r in project?.AdditionalCornerRoads??new List<CornerRoadData>())yield return r;
 }
 public static int[]? CaseCounts(ProjectQuantityInfo? project){
  var corners=Corners(project).ToList(); if(corners.Count==0)return null;
  var counts=new int[8];
  // A single corner that fails and is not outside the table voids all counts.
  foreach(var corner in corners){var line=Calculate(corner); if(line==null){if(OutsideTable(corner))continue;return null;}
   // Mixed widths add one count to each of two cases. Equal cases count once.
   counts[line.CaseA-1]++;if(line.CaseB!=line.CaseA)counts[line.CaseB-1]++;}
  return counts;
 }
 /// <summary>
 /// Only the parts of each polygon inside the corner triangle are measured. A nonzero corner cross
 /// also guarantees Start differs from End, so len is not zero.
 /// </summary>
 public static double? Encroachment(CornerRoadData data,CornerLineResult line,IEnumerable<List<Pt>> polygons){
  static double Cross(Pt s,Pt a,Pt t)=>(a.X-s.X)*(t.Y-s.Y)-(a.Y-s.Y)*(t.X-s.X);
  var corner=data.Intersection; double corner_cross=Cross(corner,line.Start,line.End); if(!Finite(corner_cross)||System.Math.Abs(corner_cross)<1e-12)return null;
  // Orders the triangle counter-clockwise, so every interior lies left of each edge.
  var obstacle=corner_cross>0?new[]{corner,line.Start,line.End}:new[]{corner,line.End,line.Start};
  double dx=line.End.X-line.Start.X,dy=line.End.Y-line.Start.Y,len=System.Math.Sqrt(dx*dx+dy*dy);
  double Signed(Pt p)=>(dx*(p.Y-line.Start.Y)-dy*(p.X-line.Start.X))/len; double cornerSide=System.Math.Sign(Signed(corner));
  double depth=0;bool any=false;
  foreach(var poly in polygons){
   if(poly.Count<3||poly.Any(p=>!Point(p)))return null;any=true;
   var polygon=poly;
   for(int i=0;i<3&&polygon.Count>0;i++){
    // (nx,ny) is the left normal of edge a→b, so each clip keeps the triangle side.
    var a=obstacle[i]; var b=obstacle[(i+1)%3]; double nx=-(b.Y-a.Y),ny=b.X-a.X;
    polygon=BuildingFootprint.ClipHalfPlane(polygon,nx,ny,-(nx*a.X+ny*a.Y));
   }
   // A polygon clipped away entirely adds nothing to depth.
   foreach(var v in polygon)depth=System.Math.Max(depth,Signed(v)*cornerSide);
  }
  return any&&Finite(depth)?(depth<1e-6?0:depth):null;
 }
 public static Measurement Resolve(MeasureRequest request,EvaluationContext context)
 {
  var m=Measurement.Missing(request.MeasureId,"project","CornerRoadGeometryMissing"); m.Unit="m"; m.CalculatorId=CalculatorId; m.CalculatorVersion="1.0"; m.Source=MeasurementSource.Geometry; m.SnapshotId=context.Model.SnapshotId;
  var corners=Corners(context.Model.ProjectQuantities).ToList(); if(corners.Count==0)return m; m.Evidence=new(){["roads"]=JArray.FromObject(corners)};
  // With corner_case set, only corners where either road takes that case are measured.
  int? requested=(int?)request.Rule.Params?["corner_case"];
  var solved=new List<(CornerRoadData Corner,CornerLineResult Line)>();
  foreach(var corner in corners){var l=Calculate(corner); if(l==null){if(OutsideTable(corner))continue;m.Reasons=new List<string>(corner.Issues){"CornerGeometryInvalidOrOutsideTable"};return m;}
   if(requested.HasValue&&l.CaseA!=requested&&l.CaseB!=requested)continue;solved.Add((corner,l));}
  m.Evidence["lines"]=JArray.FromObject(solved.Select(x=>x.Line));
  if(solved.Count==0){m.Reasons=new List<string>{requested==null?"CornerGeometryInvalidOrOutsideTable":"CornerTableCaseAbsent"};return m;}
  // A missing footprint geometry keeps whatever reasons Measurement.Missing set. Other footprint
  // failures report their own reason.
  var footprint=BuildingFootprint.Build(context.Model,out var footprintReason); if(footprint==null){if(footprintReason!="BuildingFootprintGeometryMissing")m.Reasons=new List<string>{footprintReason};return m;}
  var depths=solved.Select(x=>Encroachment(x.Corner,x.Line,footprint.Polygons)).ToList();
  if(depths.Any(d=>d==null)){m.Reasons=new List<string>{"BuildingFootprintInvalid"};return m;}
  // The value is the deepest encroachment over all solved corners.
  m.Value=depths.Max();m.Quality=MeasurementQuality.Estimated;m.SourceElementKeys=solved.SelectMany(x=>x.Corner.SourceKeys).Concat(footprint.SourceKeys).Distinct().ToList();
  m.Reasons=new List<string>{"FloorProjectionOnlyLegalBuildingBoundaryUnreviewed"};m.Evidence["footprint"]=footprint.Evidence;m.Evidence["depths_m"]=JArray.FromObject(depths);
  m.Evidence["note"]="가각 삼각형 안으로 들어온 지상 바닥·벽체 투영의 연결선 기준 최대 깊이 참고값. 법정 도로 경계·마감·돌출부 검수 필요.";
  return m;
 }
 public static double? RequiredRoadOffset(double requiredWidth,bool? oppositeSideFixed){
  if(!Finite(requiredWidth)||requiredWidth<=0||oppositeSideFixed==null)return null;
  // The full required width applies when the opposite side is fixed, else half. For example, 4 m
  // gives 2.
  return oppositeSideFixed.Value?requiredWidth:requiredWidth/2;
 }
 private static bool Finite(double x)=>UnitConverter.IsFinite(x);private static bool Point(Pt p)=>p!=null&&Finite(p.X)&&Finite(p.Y);
}
}
