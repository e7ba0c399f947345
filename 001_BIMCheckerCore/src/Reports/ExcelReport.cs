using System.Collections.Generic;
using System.IO;
using System.Linq;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Reports.Xlsx;
using BIMChecker.Core.Rules;

namespace BIMChecker.Core.Reports;
/// <summary>
/// Writes a two-sheet xlsx package through <see cref="XlsxWriter"/>: the results and the run
/// information.
/// </summary>
public static class ExcelReport
{
    public static void Save(BIMChecker.Core.Results.RunArchive archive, string path)
    {
        // CreateNew makes the save fail if the file already exists rather than overwrite an
        // earlier export.
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        var rows=new List<string[]>{new[]{"상태","규칙","버전","제목","대상","확정 판정","잠정 판정","측정값","단위","품질","사유","설명","법규 근거"}};
        foreach(var result in archive.Run.Results)
        {
            // A result whose rule id and version match no rule in the package still gets a row,
            // with an empty title and law reference.
            var r2=archive.Package.Rules.FirstOrDefault(x=>x.RuleId==result.RuleId&&x.Version==result.RuleVersion);
            // Measurements are written with "R" under the invariant culture so they read back the
            // same on any locale; a text value is used only when there is no numeric value.
            rows.Add(new[]{result.Status.ToString(),result.RuleId,result.RuleVersion.ToString(),r2?.Title??"",result.SubjectKey??"",result.Verdict.ToString(),result.ProvisionalVerdict?.ToString()??"",result.Measurement?.Value?.ToString("R",System.Globalization.CultureInfo.InvariantCulture)??result.Measurement?.TextValue??"",result.Measurement?.Unit??"",result.Measurement?.Quality.ToString()??"",string.Join(", ",result.ReasonCodes),result.Message??"",r2?.LawReference??""});
        }
        var info=new List<string[]>{new[]{"항목","값"},new[]{"Run ID",archive.Run.RunId},new[]{"문서",archive.Snapshot.Project.Title},new[]{"검토 시각",archive.Run.StartedAt.ToString("O")},new[]{"기준일",archive.Run.BaseDate.ToString("yyyy-MM-dd")},new[]{"패키지",archive.Run.PackageId},new[]{"프로필",archive.Run.ProfileName??"일반"},new[]{"엔진",archive.Run.EngineVersion}};
        // Each non-empty line of the readiness summary becomes its own row, and blank lines are
        // dropped.
        foreach(var line in ReadinessSummary.Build(archive.Run,archive.Package).Split('\n').Where(x=>x.Length>0))info.Add(new[]{"모델 점검",line});
        XlsxWriter.Write(file,new[]{Sheet("검토 결과",rows),Sheet("실행 정보",info)},"검토 결과 - "+archive.Snapshot.Project.Title,archive.Run.Summary());

        // The first row is the header: the pane freezes it, and the autoFilter covers it through
        // the last row.
        static XlsxSheet Sheet(string name,List<string[]> rows)
        {
            var sheet=new XlsxSheet{Name=name,FreezeRows=1,AutoFilterRef="A1:"+XlsxWriter.ColumnName(rows[0].Length-1)+rows.Count};
            sheet.ColumnWidths.AddRange(Enumerable.Repeat(24.0,rows[0].Length));
            foreach(var row in rows)sheet.AddRow(0,row);
            return sheet;
        }
    }
    // XML 텍스트에 허용되지 않는 제어 문자는 생성 단계에서 제거한다.
    internal static string Safe(string text) => new((text??"").Where(c => c==9 || c==10 || c==13 || c>=32 && c!='\uFFFE' && c!='\uFFFF').Take(32767).ToArray());
}
