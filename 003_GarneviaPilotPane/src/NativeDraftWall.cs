/*
 * Builds a native Revit basic wall from a JSON wall description and a triangle mesh, then
 * recreates the wall's voids as hosted doors or windows or as plain wall openings. Create converts
 * the JSON metre coordinates to feet, picks a base level, an optional top level and a wall type
 * from MatchType, and then creates the wall. RectangularHoles slices the mesh with the vertical
 * plane through the centerline and recovers rectangular voids as station and elevation ranges. A
 * straight wall matches each insert to exactly one void, while a curved wall goes through
 * PlaceOnArc, which unrolls the arc onto a straight station axis first. Voids left without an
 * insert become generic openings.
 */
using Autodesk.Revit.DB;
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text.Json;
namespace Garnevia.PilotPane;
internal static class NativeDraftWall
{
    const double Tol=0.0003;
    /// <summary>
    /// Converts a JSON [x, y, z] array in metres to feet, using JSON y as Revit Z and negated JSON
    /// z as Revit Y; for example, [1, 3, 2] becomes about (3.281, -6.562, 9.843).
    /// </summary>
    static XYZ Point(JsonElement a)=>new(a[0].GetDouble()/0.3048,-a[2].GetDouble()/0.3048,a[1].GetDouble()/0.3048);
    internal static void Create(Document doc,JsonElement data,XYZ[] vertices,int[] triangles,List<JsonElement> inserts)
    {
        var a=Point(data.GetProperty("start")); var b=Point(data.GetProperty("end")); var height=data.GetProperty("height").GetDouble()/0.3048; var thickness=data.GetProperty("thickness").GetDouble()/0.3048;
        // The start and end must share an elevation, because the wall base is the single elevation
        // taken from the start point.
        if(thickness<=0 || height<=0 || !XYZ.IsWithinLengthLimits(a) || !XYZ.IsWithinLengthLimits(b) || Math.Abs(a.Z-b.Z)>Tol) throw new InvalidDataException("벽의 중심선, 두께와 높이를 확인하세요.");
        var mid=data.GetProperty("mid");
        // A null mid gives a straight wall; otherwise mid is a point on the arc between start and
        // end.
        Curve centerLine=mid.ValueKind==JsonValueKind.Null?Line.CreateBound(a,b):Arc.Create(a,b,Point(mid));
        var levels=new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l=>l.ProjectElevation).ThenBy(l=>l.Id.Value).ToList();
        // Uses the highest level at or below the wall base, or the lowest level if every level is
        // above it; with levels at 0 and 10 ft and a base at 12 ft, the 10 ft level is used with a
        // 2 ft base offset.
        var level=levels.LastOrDefault(l=>l.ProjectElevation<=a.Z+Tol)??levels.FirstOrDefault()??throw new InvalidDataException("Revit 프로젝트에 레벨이 필요합니다.");
        var type=MatchType(doc,thickness,data.GetProperty("type").GetString());
        var wall=Wall.Create(doc,centerLine,type.Id,level.Id,height,a.Z-level.ProjectElevation,false,false);
        // A level at the wall top, within Tol, becomes the top constraint, and the residual top
        // offset keeps the given height.
        var top=levels.FirstOrDefault(l=>l.ProjectElevation>level.ProjectElevation+Tol && Math.Abs(l.ProjectElevation-a.Z-height)<Tol);
        if(top!=null){wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(top.Id);wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).Set(a.Z+height-top.ProjectElevation);}
        if(centerLine is Line l)
        {
            var holes=RectangularHoles(l,height,vertices,triangles); var used=new HashSet<Hole>();
            foreach(var insert in inserts)
            {
                // Gives the station along the centerline and the elevation above the start, which
                // is the same frame RectangularHoles uses.
                var p=Point(insert.GetProperty("center"))-a; var position=p.DotProduct(l.Direction);
                var matched=holes.Where(h=>position>=h.Left-Tol && position<=h.Right+Tol && p.Z>=h.Bottom-Tol && p.Z<=h.Top+Tol).ToList();
                // Each insert must fall in exactly one void, and no void may take two inserts.
                if(matched.Count!=1 || !used.Add(matched[0])) throw new InvalidDataException("선택한 문·창과 벽 개구부가 일치하지 않습니다.");
                // Places the insert at the bottom centre of its void, sized to the void.
                var h=matched[0]; HostedDraftInsert.Place(doc,wall,level,a+l.Direction*((h.Left+h.Right)/2)+XYZ.BasisZ*h.Bottom,h.Right-h.Left,h.Top-h.Bottom,insert);
            }
            foreach(var h in holes.Where(h=>!used.Contains(h))) doc.Create.NewOpening(wall,a+l.Direction*h.Left+XYZ.BasisZ*h.Bottom,a+l.Direction*h.Right+XYZ.BasisZ*h.Top);
        }
        else PlaceOnArc(doc,wall,level,(Arc)centerLine,height,thickness,vertices,triangles,inserts);
    }
    /// <summary>
    /// Station and elevation ranges of a void, measured from the centerline start.
    /// </summary>
    record struct Hole(double Left,double Right,double Bottom,double Top);
    record struct Edge(UV A,UV B);
    static void PlaceOnArc(Document doc,Wall wall,Level level,Arc arc,double height,double thickness,XYZ[] vertices,int[] triangles,List<JsonElement> inserts)
    {
        var start=arc.GetEndPoint(0); var radial=(start-arc.Center).Normalize(); var tangent=arc.ComputeDerivatives(0,true).BasisX.Normalize(); var sweep=arc.Length/arc.Radius;
        // Maps a point to its arc length from the start, its radial offset from the centerline and
        // its elevation above the start. An angle past the sweep that is nearer the start than the
        // end is made negative, so a point just before the start gets a small negative station
        // rather than one near a full turn.
        XYZ StationElevation(XYZ point){var v=point-arc.Center;var angle=Math.Atan2(v.DotProduct(tangent),v.DotProduct(radial));if(angle<0)angle+=2*Math.PI;if(angle>sweep && 2*Math.PI-angle<angle-sweep)angle-=2*Math.PI;return new XYZ(angle*arc.Radius,Math.Sqrt(v.X*v.X+v.Y*v.Y)-arc.Radius,point.Z-start.Z);}
        XYZ OnArc(double station,double elevation)=>arc.Evaluate(station/arc.Length,true)+XYZ.BasisZ*elevation;
        // With the arc unrolled onto X, the slicing plane becomes the centerline surface and the
        // voids come back in station terms.
        var holes=RectangularHoles(Line.CreateBound(XYZ.Zero,XYZ.BasisX*arc.Length),height,vertices.Select(StationElevation).ToArray(),triangles);
        var covered=new HashSet<Hole>(); var spans=new List<Hole>();
        foreach(var insert in inserts)
        {
            var p=StationElevation(Point(insert.GetProperty("center")));
            // The insert centre must lie within the arc and within half the thickness plus one
            // foot of the centerline.
            if(p.X<0 || p.X>arc.Length || Math.Abs(p.Y)>thickness/2+1) throw new InvalidDataException("문·창의 중심이 선택한 곡선 벽 범위를 벗어났습니다.");
            var matched=holes.Where(h=>p.X>=h.Left-Tol && p.X<=h.Right+Tol && p.Z>=h.Bottom-Tol && p.Z<=h.Top+Tol).ToList();
            // Unlike the straight case, an insert may match no void and then relies on its own
            // sizes.
            if(matched.Count>1 || matched.Count==1 && !covered.Add(matched[0])) throw new InvalidDataException("곡선 벽의 여러 개구부가 같은 문·창에 대응합니다.");
            double? Feet(string key){if(!insert.TryGetProperty(key,out var p)||p.ValueKind!=JsonValueKind.Number)return null;return p.GetDouble()/0.3048;}
            // JSON width and height take precedence over the void. A void's arc length becomes a
            // chord, so a 4 ft arc on a 10 ft radius gives about 3.97 ft. The bottom comes from
            // the void, else from a JSON bottom elevation minus the start elevation, else zero.
            var h=matched.Count==1?matched[0]:(Hole?)null; var width=Feet("width")??(h.HasValue?2*arc.Radius*Math.Sin((h.Value.Right-h.Value.Left)/(2*arc.Radius)):0); var openingHeight=Feet("height")??(h.HasValue?h.Value.Top-h.Value.Bottom:0); var bottom=h?.Bottom??(Feet("bottom")??start.Z)-start.Z;
            if(width<=0 || width>=2*arc.Radius || openingHeight<=0 || bottom<-Tol || bottom+openingHeight>height+Tol) throw new InvalidDataException("곡선 벽과 문·창의 폭, 높이 및 하단 높이를 확인하세요.");
            // Turns the chord back into half an arc length on each side of the centre; a 4 ft
            // chord on a 10 ft radius spans about 2.01 ft each way.
            var span=arc.Radius*Math.Asin(width/(2*arc.Radius)); var hole=new Hole(p.X-span,p.X+span,bottom,bottom+openingHeight);
            // The overlap test is strict on both axes, so inserts that only touch each other pass.
            if(hole.Left<-Tol || hole.Right>arc.Length+Tol || spans.Any(v=>v.Left<hole.Right-Tol && v.Right>hole.Left+Tol && v.Bottom<hole.Top-Tol && v.Top>hole.Bottom+Tol)) throw new InvalidDataException("곡선 벽의 끝 또는 다른 문·창과 겹칩니다.");
            spans.Add(hole); HostedDraftInsert.Place(doc,wall,level,OnArc(p.X,bottom),width,openingHeight,insert);
        }
        foreach(var h in holes.Where(h=>!covered.Contains(h))) doc.Create.NewOpening(wall,OnArc(h.Left,h.Bottom),OnArc(h.Right,h.Top));
    }
    static WallType MatchType(Document doc,double width,string name)
    {
        // Only basic types are considered, in id order, so ties resolve to the lowest id.
        var types=new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Where(t=>t.Kind==WallKind.Basic).OrderBy(t=>t.Id.Value).ToList();
        // Among types of matching width, a case-insensitive name match ranks first, then a
        // single-layer structure.
        var exact=types.Where(t=>Math.Abs(t.Width-width)<Tol).OrderByDescending(t=>string.Equals(t.Name,name,StringComparison.OrdinalIgnoreCase)).ThenByDescending(t=>t.GetCompoundStructure()?.LayerCount==1).FirstOrDefault();
        if(exact!=null)return exact;
        var source=types.FirstOrDefault(t=>{var s=t.GetCompoundStructure();return s!=null&&s.LayerCount==1&&!s.IsVerticallyCompound;})??types.FirstOrDefault()??throw new InvalidDataException("프로젝트에 기본 벽 유형이 필요합니다.");
        // Width in millimetres with up to three decimals, so 0.656168 ft gives "Draft 200 mm".
        var label=FormattableString.Invariant($"Draft {width*304.8:0.###} mm");
        // A clash with a basic type's name adds a suffix counting from 2, such as "Draft 200 mm
        // (2)".
        if(types.Any(t=>t.Name.Equals(label,StringComparison.OrdinalIgnoreCase)))
            for(var n=2;types.Any(t=>t.Name.Equals(label,StringComparison.OrdinalIgnoreCase));n++)
                label=$"{FormattableString.Invariant($"Draft {width*304.8:0.###} mm")} ({n})";
        var duplicated=(WallType)source.Duplicate(label);
        using var structure=CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure,width,ElementId.InvalidElementId);
        duplicated.SetCompoundStructure(structure);
        return duplicated;
    }
    static List<Hole> RectangularHoles(Line line,double height,XYZ[] points,int[] indices)
    {
        // The normal is horizontal and perpendicular to the line, so a dot product with it is the
        // distance from the slicing plane.
        var origin=line.GetEndPoint(0); var axis=line.Direction; var normal=XYZ.BasisZ.CrossProduct(axis); var local=points.Select(p=>p-origin).ToArray();
        var edges=new List<Edge>();
        for(var offset=0;offset<indices.Length;offset+=3)
        {
            // Collects where the triangle meets the plane, either at a vertex lying on it or at an
            // interpolated point where an edge changes side.
            var crossings=new List<UV>();
            for(var j=0;j<3;j++)
            {
                var c=local[indices[offset+j]]; var d=local[indices[offset+(j+1)%3]];
                var start=c.DotProduct(normal); var end=d.DotProduct(normal);
                if(Math.Abs(start)<1e-8) crossings.Add(new UV(c.DotProduct(axis),c.Z));
                else if(start*end<0){var p=c+(d-c)*(start/(start-end));crossings.Add(new UV(p.DotProduct(axis),p.Z));}
            }
            // Only a two-point cut with distinct stations becomes an outline edge; vertical cuts
            // add nothing to the strip test below.
            if(crossings.Count==2 && Math.Abs(crossings[0].U-crossings[1].U)>Tol)edges.Add(new Edge(crossings[0],crossings[1]));
        }
        var columns=new List<double>();
        // Strip breakpoints are every edge station plus both ends, clamped to the line and merged
        // within Tol.
        foreach(var x in edges.SelectMany(e=>new[]{e.A.U,e.B.U}).Append(0).Append(line.Length).Select(x=>Math.Clamp(x,0,line.Length)).OrderBy(x=>x))
            if(columns.Count==0 || x-columns[^1]>Tol)columns.Add(x);
        var holes=new List<Hole>();
        for(var i=1;i<columns.Count;i++)
        {
            var left=columns[i-1]; var right=columns[i]; var middle=(left+right)/2;
            // Edges spanning the strip's middle are its outline boundaries; a strip with none lies
            // beyond the mesh and is skipped.
            var crossing=edges.Where(e=>middle>Math.Min(e.A.U,e.B.U) && middle<Math.Max(e.A.U,e.B.U)).ToList();
            if(crossing.Count==0) continue;
            if(crossing.Any(e=>Math.Abs(e.A.V-e.B.V)>Tol)) throw new InvalidDataException("경사진 상단 또는 비정형 개구부가 있는 벽은 변환할 수 없습니다.");
            var elevations=new List<double>();
            foreach(var y in crossing.Select(e=>(e.A.V+e.B.V)/2).OrderBy(y=>y)) if(elevations.Count==0 || y-elevations[^1]>Tol)elevations.Add(y);
            // Boundaries alternate between solid and void from the bottom, so their count must be
            // even and the highest one must be the wall top.
            if(elevations.Count%2!=0 || Math.Abs(elevations.Last()-height)>Tol) throw new InvalidDataException("벽 단면을 기본 벽으로 변환할 수 없습니다.");
            for(var j=0;j<elevations.Count;j+=2)
            {
                // Gaps below the first boundary and between solid bands are voids; with boundaries
                // at 0, 3, 6 and 10 ft, the 0 to 0 gap is skipped and 3 to 6 ft becomes a void.
                var bottom=j==0?0:elevations[j-1]; var top=elevations[j]; if(top-bottom<=Tol)continue;
                var index=holes.FindIndex(h=>Math.Abs(h.Right-left)<Tol && Math.Abs(h.Bottom-bottom)<Tol && Math.Abs(h.Top-top)<Tol);
                // A void with the same bottom and top that ends at this strip's left edge is
                // extended, so a window split by a mesh vertex stays one hole.
                if(index<0)holes.Add(new Hole(left,right,bottom,top));else holes[index]=holes[index] with {Right=right};
            }
        }
        return holes;
    }
}
