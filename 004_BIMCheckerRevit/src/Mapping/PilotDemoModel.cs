/*
 * Makes a presentation copy of the open model and fills it with demo inputs. It checks the target
 * path from the request, copies the source file, opens the copy, binds the catalog parameters, and
 * extracts a snapshot to find the footprint, the lowest above-grade level and the host windows.
 * One transaction then sets window, window-type and project-information parameters and draws
 * reference model lines for two corner roads and a north lot line. Afterwards it stores the
 * project conditions, saves the copy and closes it, on success or failure. Set and Meters take
 * values in metres and convert lengths to Revit internal units.
 */
using Autodesk.Revit.DB; using Autodesk.Revit.UI; using BIMChecker.Core.Extract; using BIMChecker.Core.Rules; using BIMChecker.Revit.Extractor; using BIMChecker.Revit.Storage; using Newtonsoft.Json.Linq; using System;
using System.IO; using System.Linq; using static Autodesk.Revit.DB.Transaction;
using BIMChecker.Core.Measures;
namespace BIMChecker.Revit.Mapping
{
    internal static class PilotDemoModel
    {
        internal static string RequestPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarneviaRevitPilot","law-fixtures","demo-request.json");
        public static JObject Build(UIApplication app,Document source,string phaseName,JObject request)
        {
            // The path is made absolute so the source and open-document comparisons below compare
            // full paths.
            var target=Path.GetFullPath((string)request["target"]);
            // The file name must end with the required suffix before the extension, and the
            // extension must be .rvt in any letter case.
            if(!Path.GetFileNameWithoutExtension(target).EndsWith("_발표용")||!target.EndsWith(".rvt",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("The demo copy must be named *_발표용.rvt");
            if(string.Equals(target,source.PathName,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("The demo copy cannot replace the source");
            // The copy below overwrites the target file, so an open document at that path is
            // refused first.
            if(app.Application.Documents.Cast<Document>().Any(d=>string.Equals(d.PathName,target,StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Close the existing demo copy first");
            Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(source.PathName,target,true);
            var doc=app.Application.OpenDocumentFile(target);
            try{
                // If any parameter conflicts, the method stops before writing values, but the
                // copied file stays on disk.
                var report=LawParameterBinder.Bind(doc,ModelParameterCatalog.Groups.Select(g=>g.Item1).ToList(),null);
                if(report.Conflicts.Count>0)throw new InvalidOperationException("Parameter binding conflict: "+report.Summary());
                // BuildingFootprint returns null with a reason when it cannot build a footprint,
                // and that reason is put into the exception message.
                var snapshot=RevitExtractor.Extract(doc,phaseName,null); var footprint=BuildingFootprint.Build(snapshot,out var reason)??throw new InvalidOperationException("Footprint missing: "+reason);
                // All footprint rings are flattened into one point list. The ground level is the
                // lowest level that is not below grade, and First throws if there is none.
                var polygon=footprint.Polygons.SelectMany(p=>p).ToList(); var level=snapshot.Levels.Where(l=>!l.IsBelowGrade).OrderBy(l=>l.Elevation).First();
                var ground=(Level)doc.GetElement(new ElementId(level.ElementId)); double angle=doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle;
                // This is a unit vector from the project angle (radians) used as the north
                // direction. An angle of 0 gives (0,1), which is model +Y.
                double nx=Math.Sin(angle),ny=Math.Cos(angle);
                // Only windows in the host model (empty LinkPath) are kept, and they are ordered
                // by id so that the same windows are picked on every run.
                var windows=snapshot.Windows.Where(w=>w.Key.LinkPath=="").Select(w=>doc.GetElement(w.Key.UniqueId)).OfType<FamilyInstance>().OrderBy(w=>w.Id.Value).ToList();
                // Types are ordered by instance count, then by lowest id. The glass values written
                // to first.Symbol apply to every instance of that type, so the smallest type comes
                // first.
                var groups=windows.GroupBy(w=>w.Symbol.Id).OrderBy(g=>g.Count()).ThenBy(g=>g.Min(w=>w.Id.Value)).ToList();
                // When only one window type exists, second shares first's type and therefore also
                // receives its type-level glass values.
                var first=groups[0].First(); var second=groups.Count>1?groups[1].First():windows.First(w=>w.Id!=first.Id);
                // This throws if the model has fewer than three host windows.
                var notAccess=windows.First(w=>w.Id!=first.Id&&w.Id!=second.Id);
                var result=new JObject{["test_only"]=false,["demo_inputs_are_not_site_data"]=true,["target"]=target,["parameters_added"]=report.Added.Count};
                using(var tx=new Transaction(doc,"발표용 입력값"))
                {
                    tx.Start();
                    Set(first,"BIMChecker_IsFirefighterAccessWindow",true);Set(first,"BIMChecker_FirefighterWindowOnGuardedBalcony",false);Set(first,"BIMChecker_FirefighterTriangleDiameter",.25);Set(first,"BIMChecker_FirefighterStrikeDiameter",.03);Set(first,"BIMChecker_FirefighterSillHeightFromFinishedFloor",.75);
                    Set(first.Symbol,"BIMChecker_GlassPaneCount",2);Set(first.Symbol,"BIMChecker_GlassPane1Kind","Float");Set(first.Symbol,"BIMChecker_GlassPane1Thickness",.006);Set(first.Symbol,"BIMChecker_GlassPane2Kind","Tempered");Set(first.Symbol,"BIMChecker_GlassPane2Thickness",.005);Set(first.Symbol,"BIMChecker_FirefighterGlassWidth",.95);Set(first.Symbol,"BIMChecker_FirefighterGlassHeight",1.1);
                    Set(second,"BIMChecker_IsFirefighterAccessWindow",true);Set(second,"BIMChecker_FirefighterWindowOnGuardedBalcony",false);Set(second,"BIMChecker_FirefighterTriangleDiameter",.15);Set(second,"BIMChecker_FirefighterStrikeDiameter",.03);Set(second,"BIMChecker_FirefighterSillHeightFromFinishedFloor",.95);
                    Set(notAccess,"BIMChecker_IsFirefighterAccessWindow",false);
                    var info=doc.ProjectInformation;
                    Set(info,"BIMChecker_RoadIsStatutory",true);Set(info,"BIMChecker_RoadTerrainDesignated",false);Set(info,"BIMChecker_RoadIsDeadEnd",false);Set(info,"BIMChecker_RoadMotorVehicleOnly",false);Set(info,"BIMChecker_FrontageExemptionRecognized",false);Set(info,"BIMChecker_SitePassageWideUse500",false);Set(info,"BIMChecker_RoadWidth",6.0);Set(info,"BIMChecker_RoadFrontageLength",1.5);Set(info,"BIMChecker_SitePassageClearWidth",1.6);Set(info,"BIMChecker_RoadBelowRequiredWidth",false);Set(info,"BIMChecker_BuildingLineSeparatelyDesignated",false);Set(info,"BIMChecker_NorthDaylightExempt",false);
                    Set(info,"BIMChecker_BuildingPartAbove10m",false);Set(info,"BIMChecker_RooftopExcludedFromFloorCount",false);
                    // Model curves need a sketch plane that contains them, so the plane is
                    // horizontal at the ground level's elevation.
                    var plane=SketchPlane.Create(doc,Plane.CreateByNormalAndOrigin(XYZ.BasisZ,new XYZ(0,0,ground.Elevation)));
                    // x and y are taken in metres and converted, while ground.Elevation is already
                    // in internal units. The line's UniqueId is returned so it can be stored in a
                    // text parameter.
                    string Add(double x0,double y0,double x1,double y1)=>doc.Create.NewModelCurve(Line.CreateBound(new XYZ(Meters(x0),Meters(y0),ground.Elevation),new XYZ(Meters(x1),Meters(y1),ground.Elevation)),plane).UniqueId;
                    // The point with the smallest x+y stands in for the south-west corner. Both
                    // road lines start 0.8 m beyond it and run 30 m along +X and +Y.
                    var sw=polygon.OrderBy(p=>p.X+p.Y).First();double x=sw.X-.8,y=sw.Y-.8;
                    Set(info,"BIMChecker_CornerRoadA",Add(x,y,x+30,y));Set(info,"BIMChecker_CornerRoadB",Add(x,y,x,y+30));Set(info,"BIMChecker_CornerRoadWidthA",7.0);Set(info,"BIMChecker_CornerRoadWidthB",5.0);
                    // The north-most point has the largest projection onto the north vector. The
                    // lot line sits 2 m further out, perpendicular to north and 200 m each way.
                    // For example, at angle 0 with the north-most y=10, the line runs from
                    // (-200,12) to (200,12).
                    var northmost=polygon.OrderByDescending(p1=>p1.X*nx+p1.Y*ny).First();double dot=northmost.X*nx+northmost.Y*ny+2,cx=nx*dot,cy=ny*dot;
                    Set(info,"BIMChecker_NorthLotLine",Add(cx-ny*200,cy+nx*200,cx+ny*200,cy-nx*200));
                    if(tx.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException("Demo inputs were not committed");
                    // Every host window that was not given one of the three roles is counted as
                    // undeclared.
                    result["windows"]=new JObject{["compliant"]=first.Id.Value,["shortfall"]=second.Id.Value,["not_access"]=notAccess.Id.Value,["undeclared"]=windows.Count-3,["instances_of_compliant_type"]=groups[0].Count(),["instances_of_shortfall_type"]=groups.Count>1?groups[1].Count():0};
                    result["corner_expected_encroachment_m"]=Math.Round(.4/Math.Sqrt(2),4);result["north_setback_m"]=2.0;
                    result["true_north_angle_deg"]=Math.Round(angle*180/Math.PI,3);
                }
                // A default is used when base_date is absent, and a malformed date string makes
                // DateTime.Parse throw.
                var context=ProjectContextStore.Load(doc);var permit=DateTime.Parse((string)request["base_date"]??"2026-09-21");
                context.BaseDate=permit;context.PermitAppliedOn=permit;context.PhaseName=phaseName;context.Zoning="제2종일반주거지역";
                if(!ProjectContextStore.Save(doc,context))throw new InvalidOperationException("Project conditions were not stored");
                result["context"]=new JObject{["base_date"]=permit.ToString("yyyy-MM-dd"),["permit_applied_on"]=permit.ToString("yyyy-MM-dd"),["building_use"]=context.BuildingUse,["zoning"]=context.Zoning,["phase"]=phaseName};
                // source_modified reports whether the source document has unsaved changes. The
                // copy was made from the file on disk, so it does not reflect them.
                doc.Save();result["saved"]=true;result["source_modified"]=source.IsModified;
                return result;
            }finally{doc.Close(false);}
        }
        internal static double Meters(double meters)=>UnitUtils.ConvertToInternalUnits(meters,UnitTypeId.Meters);
        internal static void Set(Element e,string name,object value)
        {
            // Single throws if the element has no parameter with this name or has more than one.
            var p=e.GetParameters(name).Single();
            // A bool is stored as 1 or 0, an int and a string are stored as they are, and any
            // other value is cast to double and converted from metres. A value of any other type
            // makes that cast throw.
            bool ok=value is bool b?p.Set(b?1:0):value is int i?p.Set(i):value is string s?p.Set(s):p.Set(Meters((double)value));
            if(!ok)throw new InvalidOperationException("Cannot set "+name);
        }
    }
}
