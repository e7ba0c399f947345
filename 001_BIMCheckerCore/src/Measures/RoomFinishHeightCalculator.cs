/*
 * Estimates a room's floor-to-overhead finish height as an area-weighted average over the room's
 * plan. Analyze moves the room boundary and the matching finish triangles into local coordinates,
 * turns each non-vertical triangle into a height plane, and collects every line where the choice
 * of floor or overhead plane could change. It cuts the boundary's bounding rectangle along those
 * lines into convex cells, picks one floor and one overhead plane per cell at its centroid, and
 * sums area times height. Any failed check returns the same report with a failure code instead of
 * a Measurement; Calculate only returns that Measurement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Spatial;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Measures
{
    /// <summary>Area-weighted floor-to-overhead finish-face geometry reference.</summary>
    public static class RoomFinishHeightCalculator
    {
        /// <summary>
        /// Returns null when resolution is not finite or is below 0.025; otherwise it returns
        /// whatever Measurement Analyze produced, which is null on any failure.
        /// </summary>
        public static Measurement Calculate(ExtractModel model, RoomInfo room, double resolution = 0.1) =>
            UnitConverter.IsFinite(resolution) && resolution >= 0.025 ? Analyze(model, room).Measurement : null;

        public static RoomFinishHeightAnalysis Analyze(ExtractModel model, RoomInfo room)
        {
            var report = new RoomFinishHeightAnalysis();
            RoomFinishHeightAnalysis Unavailable(string code, string note)
            {
                report.Failure = code;
                report.Evidence["failure"] = code;
                report.Evidence["diagnostic"] = note;
                return report;
            }

            var s = model.SpatialGeometry;
            SpaceGeometry space = s?.FindSpace(room.Key.ToString());
            if (s == null || s.SnapshotId != model.SnapshotId || s.ElevationBasis != "absolute" || s.FinishSurfaces == null || space == null ||
                !UnitConverter.IsFinite(space.FloorElevation) || !UnitConverter.IsFinite(room.Height) || room.Height <= 0.0)
                return Unavailable("FinishGeometryUnavailable", "현재 모델의 바닥·상부 마감면과 Room 높이 범위를 확인할 수 없습니다.");
            if (space.Boundary.Count == 0 || space.Boundary.Any(b => b.Count < 3 || !SpatialGeometry.AllFinite(b)))
                return Unavailable("FinishBoundaryInvalid", "Room의 유효한 닫힌 경계가 필요합니다.");
            // Local coordinates subtract the first boundary vertex in plan and the floor elevation
            // in height, so heights are measured from the room floor.
            double ox = space.Boundary[0][0].X, oy = space.Boundary[0][0].Y;
            Pt P(double x, double y) => new Pt { X = x, Y = y };
            Pt Local(Pt p) => new Pt { X = p.X - ox, Y = p.Y - oy, Z = p.Z - space.FloorElevation };
            var boundary = space.Boundary.Select(b => b.Select(Local).ToList()).ToList();
            double area = SpatialGeometry.RegionArea(boundary);
            // Boundaries with more than 1000 vertices in total are rejected.
            if (!UnitConverter.IsFinite(area) || area <= 1e-8 || boundary.Sum(b => b.Count) > 1000)
                return Unavailable("FinishBoundaryInvalid", "Room 경계 면적 또는 복잡도를 확인해 주세요.");
            double minX, minY, maxX, maxY;
            // The cutting rectangle bounds only the first ring; the region test later discards
            // cells that lie outside the boundary.
            SpatialGeometry.Bounds(boundary[0], out minX, out minY, out maxX, out maxY);
            var rectangle = new List<Pt> { P(minX, minY), P(maxX, minY), P(maxX, maxY), P(minX, maxY) };

            // Only triangles whose key starts with the room's document and link path are used;
            // structural framing marked as a stair obstruction is handled as an overhead face.
            string prefix = room.Key.DocumentId + "/" + room.Key.LinkPath + "/";
            var Planes = new List<PlaneFace>();
            foreach (FinishTriangle f in s.FinishSurfaces.Where(f => f.Key.StartsWith(prefix, StringComparison.Ordinal) &&
                (f.Role == "floor" || f.Role == "overhead" || (f.Role == "stair_obstruction" && f.Kind == "OST_StructuralFraming"))))
            {
                if (new[] { f.A, f.B, f.C }.Any(p => !UnitConverter.IsFinite(p.X) || !UnitConverter.IsFinite(p.Y) || !UnitConverter.IsFinite(p.Z)))
                    return Unavailable("FinishGeometryInvalid", "마감면에 잘못된 좌표가 있습니다.");
                Pt a = Local(f.A), b = Local(f.B), c = Local(f.C);
                // Skips triangles whose plan bounding box lies wholly outside the rectangle.
                if (Math.Max(a.X,Math.Max(b.X,c.X)) < minX || Math.Min(a.X,Math.Min(b.X,c.X)) > maxX || Math.Max(a.Y,Math.Max(b.Y,c.Y)) < minY || Math.Min(a.Y,Math.Min(b.Y,c.Y)) > maxY) continue;
                // Returns null for triangles that are vertical in plan; those give no height
                // plane.
                PlaneFace plane = PlaneFace.Create(f, a, b, c);
                if (plane != null) Planes.Add(plane);
            }
            if (Planes.Count > 256)
                return Unavailable("FinishCalculationLimit", "마감면이 복잡하여 계산 한도를 넘었습니다.");
            try
            {
            var lines = new List<Line>();
            // Each boundary edge becomes a cut, so every cell lies wholly inside or wholly outside
            // the room.
            foreach (var r in boundary) for (int i = 0; i < r.Count; i++) AddLine(r[i], r[(i + 1) % r.Count], rectangle, lines);
            foreach (PlaneFace f in Planes)
            {
                for (int i=0;i<3;i++) AddLine(f.Points[i], f.Points[(i+1)%3], rectangle, lines);
                if (f.Role == "floor") { AddLine(f.X,f.Y,f.Z-0.6,rectangle,lines); AddLine(f.X,f.Y,f.Z+0.6,rectangle,lines); }
                else AddLine(f.X,f.Y,f.Z-room.Height-0.01,rectangle,lines);
            }
            for (int i=0;i<Planes.Count;i++) for(int j=i+1;j<Planes.Count;j++)
            {
                PlaneFace a = Planes[i], b = Planes[j];
                if (!a.Overlaps(b)) continue;
                // Same-role planes are cut where their heights are equal, so the highest floor or
                // lowest overhead is the same plane across a cell; for a floor and an overhead,
                // the cut is where the gap is exactly 0.01.
                if (a.Role == b.Role) AddLine(a.X-b.X,a.Y-b.Y,a.Z-b.Z,rectangle,lines);
                else { PlaneFace f=a.Role=="floor"?a:b, c=a.Role=="overhead"?a:b; AddLine(c.X-f.X,c.Y-f.Y,c.Z-f.Z-0.01,rectangle,lines); }
            }
            var Cells = new List<List<Pt>> { rectangle };
            long Work=0;
            foreach(var line in lines)
            {
                var next=new List<List<Pt>>();
                foreach(var cell in Cells)
                {
                    // Work counts cell vertices visited; the 5,000,000 and 25,000-cell limits
                    // throw, and the catch turns this into FinishCalculationLimit.
                    Work += cell.Count; if (Work>5000000L) throw new SpatialLimitException("partition work");
                    // Only cells with vertices strictly on both sides are split; cells that merely
                    // touch the line stay whole.
                    if (cell.Any(p=>line.At(p)>1e-9) && cell.Any(p=>line.At(p)<-1e-9))
                    {
                        var hi=Clip(cell,line,1); var lo=Clip(cell,line,-1);
                        if(hi.Count>=3)next.Add(hi); if(lo.Count>=3)next.Add(lo);
                    }
                    else next.Add(cell);
                }
                Cells=next; if(Cells.Count>25000) throw new SpatialLimitException("partition cells");
            }
            double total=0,covered=0,missingFloor=0,missingOver=0,weighted=0,hMin=double.MaxValue,hMax=0;
            var sources=new HashSet<string>();
            var pieces=new Dictionary<string,Piece>(); int used=0; var missing=new JArray();
            void Missing(string role, List<Pt> cell,Pt center,double Area)
            { if(missing.Count>=32)return; missing.Add(new JObject{["role"]=role,["area_m2"]=Area,["center_x_m"]=center.X+ox,["center_y_m"]=center.Y+oy,
                ["polygon"]=new JArray(cell.Select(p=>new JObject{["x"]=p.X+ox,["y"]=p.Y+oy}))}); }
            foreach(var cell in Cells)
            {
                Pt center;
                double cellArea=AreaCenter(cell,out center);
                // Cells are convex and never cross a boundary edge, so their centroid decides
                // whether the whole cell is inside the room.
                if(cellArea<=1e-12 || !SpatialGeometry.PointInRegion(center.X,center.Y,boundary))continue;
                total+=cellArea; used++;
                // Takes the highest floor plane within 0.6 of the room floor at the centroid.
                PlaneFace floor=Planes.Where(f=>f.Role=="floor"&&f.Contains(center)&&Math.Abs(f.At(center))<=0.600000001).OrderByDescending(f=>f.At(center)).FirstOrDefault();
                if(floor==null){missingFloor+=cellArea;Missing("floor",cell,center,cellArea);continue;}
                // Takes the lowest overhead at least 0.01 above that floor and no higher than room
                // height plus 0.01.
                PlaneFace top=Planes.Where(f=>f.Role=="overhead"&&f.Contains(center)&&f.At(center)>floor.At(center)+0.01&&f.At(center)<=room.Height+0.01+1e-9).OrderBy(f=>f.At(center)).FirstOrDefault();
                if(top==null){missingOver+=cellArea;Missing("overhead",cell,center,cellArea);continue;}
                // Height is linear across a cell, so its value at the centroid times the area is
                // the exact integral; for example, 2 m² at 2.5 m adds 5 to weighted.
                double h=top.At(center)-floor.At(center); covered+=cellArea; weighted+=cellArea*h; sources.Add(floor.Key); sources.Add(top.Key);
                // A linear height is extreme at a vertex, so checking the cell's corners gives its
                // minimum and maximum.
                foreach(var p in cell){double value=top.At(p)-floor.At(p);hMin=Math.Min(hMin,value);hMax=Math.Max(hMax,value);}
                string pieceKey=floor.Key+"|"+top.Key;
                Piece piece;
                // Cells sharing the same floor and overhead pair add up into one piece.
                if(!pieces.TryGetValue(pieceKey,out piece)) pieces[pieceKey]=piece=new Piece{Floor=floor.Key,Top=top.Key,Kind=top.Kind};
                piece.Area+=cellArea; piece.Integral+=cellArea*h;
            }
            // Tolerance scales with the room area; for example, 50 m² gives max(1e-6, 5e-6) = 5e-6
            // m².
            double tol=Math.Max(1e-6,area*1e-7);
            report.Evidence=new JObject {
                ["method"]="planar finish-face partition / area integral",
                ["partition_count"]=used,["coverage_ratio"]=covered/area,
                ["covered_area_m2"]=covered,["room_polygon_area_m2"]=area,["missing_floor_area_m2"]=missingFloor,
                ["missing_overhead_area_m2"]=missingOver,["area_tolerance_m2"]=tol,
                ["covered_average_height_m"]=covered>0?(double?)(weighted/covered):null,
                ["covered_minimum_height_m"]=covered>0?(double?)hMin:null,
                ["covered_maximum_height_m"]=covered>0?(double?)hMax:null,
                ["missing_regions_first_32"]=missing,
                ["room_setting_height"]=room.Height,
                ["floor_search_tolerance_m"]=0.6,
                ["pieces"]=JArray.FromObject(pieces.Values.OrderBy(p=>p.Floor,StringComparer.Ordinal).ThenBy(p=>p.Top,StringComparer.Ordinal)
                    .Select(p=>new{p.Floor,p.Top,p.Kind,Area=p.Area,Height=p.Integral/p.Area})),
                ["note"]="Room 경계와 마감면 삼각망을 분할한 수직 높이의 수평투영 면적가중 참고값. 곡면 삼각망·모델 마감 구성과 법규 적용 확인 필요."};
            // Interior cells should add up to the region area; a difference beyond the tolerance
            // is reported as overlapping or inconsistent boundaries.
            if (Math.Abs(total-area)>tol) return Unavailable("FinishBoundaryInvalid", "Room 경계가 겹치거나 유효 면적이 일치하지 않습니다.");
            // Missing floor or overhead area beyond the tolerance withholds the value, but the
            // note still reports the average over the covered area.
            if (missingFloor>tol || missingOver>tol) return Unavailable("FinishCoverageIncomplete",
                string.Format("마감면 누락: 바닥 {0:0.###}㎡, 상부 {1:0.###}㎡. ",missingFloor,missingOver)+
                (covered>0?string.Format("확인된 {0:0.###}㎡의 평균 {1:0.###}m. ",covered,weighted/covered):"")+
                "누락 구간을 포함한 전체 평균은 미확정입니다.");
            if (covered<=tol) return Unavailable("FinishGeometryUnavailable", "바닥·상부 마감면이 확인되지 않았습니다.");
            report.Evidence["coverage_within_numeric_tolerance"]=true;
            report.Evidence["minimum_height_m"]=hMin; report.Evidence["maximum_height_m"]=hMax;
            // Sorting the source keys makes the output the same for the same input.
            report.Measurement=new Measurement
            {
                MeasureId="room.legal_ceiling_height", SubjectKey=room.Key.ToString(), Value=weighted/covered, Unit="m",
                Source=MeasurementSource.Geometry, Quality=MeasurementQuality.Estimated,
                CalculatorId="Room.FinishFaces.AreaWeighted.Reference", CalculatorVersion="2.0",
                SnapshotId=model.SnapshotId, SourceElementKeys=sources.OrderBy(k=>k,StringComparer.Ordinal).ToList(),
                Evidence=report.Evidence
            };
            return report;
            }
            catch (SpatialLimitException)
            {
                return Unavailable("FinishCalculationLimit", "마감면 분할 계산 한도를 넘었습니다. 모델 형상을 단순화하거나 높이를 확인해 주세요.");
            }
        }
        /// <summary>
        /// Height plane of one finish triangle: At gives height as X·x + Y·y + Z in local
        /// coordinates, so X, Y and Z are plane coefficients and not a point.
        /// </summary>
        sealed class PlaneFace
        {
            public string Key = "", Role = "", Kind = "";
            public Pt[] Points = Array.Empty<Pt>();
            public double X, Y, Z;
            public double At(Pt p) => X * p.X + Y * p.Y + Z;
            /// <summary>
            /// Tests whether the point lies in the triangle's plan outline, allowing for either
            /// winding within 1e-9.
            /// </summary>
            public bool Contains(Pt p)
            {
                double a = Cross(Points[0], Points[1], p), b = Cross(Points[1], Points[2], p), c = Cross(Points[2], Points[0], p);
                const double eps = 1e-9;
                return (a >= -eps && b >= -eps && c >= -eps) || (a <= eps && b <= eps && c <= eps);
            }
            /// <summary>
            /// Plan bounding boxes only; pairs that fail this test get no cut between them.
            /// </summary>
            public bool Overlaps(PlaneFace b) => Points.Min(p=>p.X) <= b.Points.Max(p=>p.X) && Points.Max(p=>p.X) >= b.Points.Min(p=>p.X) &&
                Points.Min(p=>p.Y) <= b.Points.Max(p=>p.Y) && Points.Max(p=>p.Y) >= b.Points.Min(p=>p.Y);
            public static PlaneFace Create(FinishTriangle f, Pt a, Pt b, Pt c)
            {
                // den is twice the signed plan area; A and B come from Cramer's rule for the two
                // slopes, and Z makes the plane pass through a.
                double den = Cross(a, b, c);
                if (Math.Abs(den) < 1e-12) return null;
                double A = ((b.Z-a.Z)*(c.Y-a.Y)-(c.Z-a.Z)*(b.Y-a.Y))/den;
                double B = ((b.X-a.X)*(c.Z-a.Z)-(c.X-a.X)*(b.Z-a.Z))/den;
                // Every role other than floor is stored as overhead.
                return new PlaneFace { Key = f.Key, Role = f.Role == "floor" ? "floor" : "overhead", Kind = f.Kind,
                    Points = new[] { a, b, c }, X = A, Y = B, Z = a.Z - A*a.X - B*a.Y };
            }
        }
        sealed class Piece { public double Area,Integral; public string Floor="",Top="",Kind=""; }
        sealed class Line
        {
            public readonly double A,B,C;
            public Line(double a,double b,double c){A=a;B=b;C=c;}
            public double At(Pt p) { return A * p.X + B * p.Y + C; }
        }
        static double Cross(Pt a,Pt b,Pt c){return (b.X-a.X)*(c.Y-a.Y)-(b.Y-a.Y)*(c.X-a.X);}
        /// <summary>
        /// Normalizes the line to a unit normal with A positive (or B positive when A is zero), so
        /// the same line in either direction is deduplicated; it drops lines that do not strictly
        /// cross the bounds and throws beyond 512 lines.
        /// </summary>
        static void AddLine(double a,double b,double c,IList<Pt> bounds,ICollection<Line> list)
        {
            // A near-zero normal comes from parallel planes or a degenerate edge and gives no cut.
            double n=Math.Sqrt(a*a+b*b);if(n<1e-10)return;a/=n;b/=n;c/=n;
            if(a<-1e-10||(Math.Abs(a)<=1e-10&&b<0)){a=-a;b=-b;c=-c;}
            var line=new Line(a,b,c);
            if(!bounds.Any(p=>line.At(p)>1e-9)||!bounds.Any(p=>line.At(p)<-1e-9))return;
            if(list.Any(l=>Math.Abs(l.A-line.A)<1e-10&&Math.Abs(l.B-line.B)<1e-10&&Math.Abs(l.C-line.C)<1e-9))return;
            list.Add(line); if(list.Count>512)throw new SpatialLimitException("partition lines");
        }
        static void AddLine(Pt a,Pt b,IList<Pt> bounds,ICollection<Line> list)
        {
            // Line through a and b in plan; substituting a or b makes the expression zero.
            AddLine(a.Y-b.Y,b.X-a.X,a.X*b.Y-b.X*a.Y,bounds,list);
        }
        /// <summary>
        /// Keeps the side where sign·At is non-negative, adding the crossing point on each edge
        /// that changes side; for example, da=2 and db=−1 give t=2/3.
        /// </summary>
        static List<Pt> Clip(List<Pt> polygon, Line line, int sign)
        {
            var output = new List<Pt>();
            for (int i=0;i<polygon.Count;i++)
            {
                Pt a=polygon[i], b=polygon[(i+1)%polygon.Count];
                double da=sign*line.At(a), db=sign*line.At(b);
                if (da>=0) output.Add(a);
                if (da>0&&db<0 || da<0&&db>0)
                {
                    double t=da/(da-db);
                    // Crossing points carry only X and Y; cells are plan shapes.
                    output.Add(new Pt{X=a.X+t*(b.X-a.X),Y=a.Y+t*(b.Y-a.Y)});
                }
            }
            return output;
        }
        /// <summary>
        /// Fans triangles out from the first vertex: each cross is twice a triangle's signed area
        /// and its centroid is offset by (a+b−2o)/3, so mx/(3·area) is the area-weighted centroid.
        /// </summary>
        static double AreaCenter(List<Pt> polygon,out Pt center)
        {
            double area=0,mx=0,my=0; Pt o=polygon[0];
            for(int i=0;i<polygon.Count;i++)
            {
                Pt a=polygon[i],b=polygon[(i+1)%polygon.Count];
                double cross=(a.X-o.X)*(b.Y-o.Y)-(b.X-o.X)*(a.Y-o.Y);
                area+=cross; mx+=(a.X+b.X-2*o.X)*cross; my+=(a.Y+b.Y-2*o.Y)*cross;
            }
            // A cell with almost zero area uses its first vertex as the centre.
            center=Math.Abs(area)>1e-20?new Pt{X=o.X+mx/(3*area),Y=o.Y+my/(3*area)}:o;
            return Math.Abs(area)/2.0;
        }
    }
}
