/*
 * Derives a window's openable area from its declared dimension rows. It tries, in order, a
 * declared area, a clear-opening width times height, a declared ratio times the nominal size, and
 * finally a zero for fixed families or a project default ratio for known operable ones. Every path
 * builds its result through the local Area function, so all results share one measure id, unit and
 * Estimated quality; contradictory or unusable inputs return null.
 */
using Newtonsoft.Json.Linq;
using System.Linq;

namespace BIMChecker.Core.Measures;

public static class WindowOpeningCalculator {
    public static Measurement? Calculate(BIMChecker.Core.Extract.WindowInfo window, double defaultRatio=0.25) {
        // A dimension counts only if exactly one row has the id, its unit string matches exactly
        // with no conversion, its quality is usable, and its value is finite and non-negative.
        double? Get(string id,string unit) { var rows=window.Dimensions.Where(d=>d.MeasureId==id).ToList(); if(rows.Count!=1 || rows[0].Unit!=unit || rows[0].Value is not double value || rows[0].Quality is MeasurementQuality.Conflicting or MeasurementQuality.Missing) return null; var v=rows[0].Value!.Value; return UnitConverter.IsFinite(v)&&v>=0?v:null; }
        var isOpenable=Get("window.is_openable","number");
        // A present is_openable row must read 0 or 1; when the row is absent, isOpenable is null
        // and the later comparisons with 0 are false.
        if(window.Dimensions.Any(d=>d.MeasureId=="window.is_openable")){if(isOpenable!=0&&isOpenable!=1) return null;}
        if(window.Dimensions.Any(d=>d.MeasureId=="window.openable_area")){var area=Get("window.openable_area","m2"); if(area is null||(isOpenable==0&&area>0)) return null; return Area(area.Value,"Window.DeclaredOpenableArea",new[]{"window.openable_area"});}
        if(window.Dimensions.Any(d=>d.MeasureId=="window.clear_opening_width"||d.MeasureId=="window.clear_opening_height")){
            var width=Get("window.clear_opening_width","m"); var height=Get("window.clear_opening_height","m"); if(width is null||height is null||!UnitConverter.IsFinite(width.Value*height.Value)||(isOpenable==0&&width*height>0)) return null;
            return Area(width.Value*height.Value,"Window.ClearOpeningRectangle.Reference",new[]{"window.clear_opening_width","window.clear_opening_height"});
        }
        var declaredRatio=Get("window.openable_ratio","number");
        // A positive ratio on a window declared not openable contradicts itself and yields null,
        // as in the area and clear-opening paths.
        if(isOpenable==0&&declaredRatio>0) return null;
        bool assumed=false;
        if(!window.Dimensions.Any(d=>d.MeasureId=="window.openable_ratio")) {
            var family=(window.FamilyName??"").Trim();
            var hasOpenable=window.Dimensions.Any(d=>d.MeasureId=="window.is_openable");
            var openable=Get("window.is_openable","number");
            if(hasOpenable&&openable is null) return null;
            // An is_openable of 0, or no such row with a fixed family, gives zero area; otherwise
            // only is_openable 1, or a listed operable family with no row, reaches the default,
            // which must lie in [0,1].
            if(openable==0||(!hasOpenable&&(family=="Window-Fixed"||family=="Window-Fixed-Transom"))) return Area(0,"Window.FixedClassification.Reference",new[]{"window.is_openable"});
            if((openable!=1&&(hasOpenable||!new[]{"Window-Sliding-Double","Window-Double-Hung","Window-Double-Hung-Double","Window-Louvers"}.Contains(family)))||!UnitConverter.IsFinite(defaultRatio)||defaultRatio<0||defaultRatio>1) return null;
            declaredRatio=defaultRatio; assumed=true;
        }
        if(declaredRatio is null or >1) return null;
        // A zero ratio gives zero area without needing the nominal width or height.
        if(declaredRatio==0) {var zero=Area(0,assumed?"Window.ProjectDefaultOpeningRatio.Estimated":"Window.DeclaredZeroOpening",new[]{"window.openable_ratio"});zero.Evidence["assumed"]=assumed; zero.Evidence["opening_ratio"]=0; if(assumed)zero.Evidence["note"]="프로젝트 기본 개방률 0% 가정 적용"; return zero;}
        if(window.Width<=0||window.Height<=0||!UnitConverter.IsFinite(window.Width*window.Height)) return null;
        // Example: 1.2 m by 1.5 m with the 0.25 default gives 0.45 m2, and the note shows 25%.
        var result=Area(window.Width*window.Height*declaredRatio.Value,assumed?"Window.ProjectDefaultOpeningRatio.Estimated":"Window.DeclaredGrossOpeningRatio.Reference",new[]{"window.openable_ratio"});
        result.Evidence["nominal_width_m"]=window.Width; result.Evidence["nominal_height_m"]=window.Height; result.Evidence["assumed"]=assumed; result.Evidence["opening_ratio"]=declaredRatio.Value; result.Evidence["family"]=window.FamilyName; if(assumed)result.Evidence["note"]=$"프로젝트 기본 개방률 {declaredRatio.Value*100:0.##}% 가정 적용";
        return result;
        // The evidence lists only rows whose id is in inputs, so a default or family-based result
        // may list none.
        Measurement Area(double area,string method,string[] inputs) => new Measurement { MeasureId="window.openable_area",
            SubjectKey=window.Key.ToString(),Value=area,Unit="m2",Source=MeasurementSource.Geometry,Quality=MeasurementQuality.Estimated,
            CalculatorId=method,CalculatorVersion="1.0",SourceElementKeys={window.Key.ToString()},
            Evidence=new JObject { ["method"]=method,["inputs"]=new JArray(window.Dimensions.Where(d=>inputs.Contains(d.MeasureId)).Select(d=>JObject.FromObject(d))),["note"]="선언된 개방 치수 기반 참고 면적; 실제 유효 개방면적 확인 필요" } };
    }
}
