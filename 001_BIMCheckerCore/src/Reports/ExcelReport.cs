/*
 * Writes a run archive as a minimal SpreadsheetML workbook, building each package part as an
 * XDocument and storing it as a zip entry. The package has two sheets: per-result rows from the
 * run's results, and run metadata plus readiness summary lines. Both sheets go through the nested
 * Sheet builder, which sends every cell through Safe.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Rules;

namespace BIMChecker.Core.Reports;
public static class ExcelReport
{
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    public static void Save(BIMChecker.Core.Results.RunArchive archive, string path)
    {
        // CreateNew makes the save throw if a file already exists at the path rather than
        // overwrite it.
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        using var zip = new ZipArchive(file,ZipArchiveMode.Create);
        // Each entry stream is disposed before the next CreateEntry call, because a ZipArchive in
        // Create mode allows only one open entry at a time.
        void Write(string name,XDocument xml){using var stream=zip.CreateEntry(name).Open();xml.Save(stream);}
        XNamespace ct="http://schemas.openxmlformats.org/package/2006/content-types";
        Write("[Content_Types].xml",new XDocument(new XElement(ct+"Types",new XElement(ct+"Default",new XAttribute("Extension","rels"),new XAttribute("ContentType","application/vnd.openxmlformats-package.relationships+xml")),new XElement(ct+"Default",new XAttribute("Extension","xml"),new XAttribute("ContentType","application/xml")),new XElement(ct+"Override",new XAttribute("PartName","/xl/workbook.xml"),new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),new XElement(ct+"Override",new XAttribute("PartName","/xl/worksheets/sheet1.xml"),new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")),new XElement(ct+"Override",new XAttribute("PartName","/xl/worksheets/sheet2.xml"),new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")))));
        XNamespace rel="http://schemas.openxmlformats.org/package/2006/relationships";
        Write("_rels/.rels",new XDocument(new XElement(rel+"Relationships",new XElement(rel+"Relationship",new XAttribute("Id","rId1"),new XAttribute("Type","http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"),new XAttribute("Target","xl/workbook.xml")))));
        Write("xl/_rels/workbook.xml.rels",new XDocument(new XElement(rel+"Relationships",Enumerable.Range(1,2).Select(i=>new XElement(rel+"Relationship",new XAttribute("Id","rId"+i),new XAttribute("Type","http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"),new XAttribute("Target","worksheets/sheet"+i+".xml"))))));
        // Trimming the trailing slash gives the relationships namespace that the r:id attributes
        // on the sheet elements use.
        XNamespace r="http://schemas.openxmlformats.org/officeDocument/2006/relationships/".TrimEnd('/');
        Write("xl/workbook.xml",new XDocument(new XElement(S+"workbook",new XAttribute(XNamespace.Xmlns+"r",r),new XElement(S+"sheets",new XElement(S+"sheet",new XAttribute("name","검토 결과"),new XAttribute("sheetId","1"),new XAttribute(r+"id","rId1")),new XElement(S+"sheet",new XAttribute("name","실행 정보"),new XAttribute("sheetId","2"),new XAttribute(r+"id","rId2"))))));
        var rows=new List<string[]>{new[]{"상태","규칙","버전","제목","대상","확정 판정","잠정 판정","측정값","단위","품질","사유","설명","법규 근거"}};
        foreach(var result in archive.Run.Results)
        {
            // A rule is matched on both id and version, so a result whose rule version is absent
            // from the package gets an empty title and legal reference.
            var rule=archive.Package.Rules.FirstOrDefault(x=>x.RuleId==result.RuleId&&x.Version==result.RuleVersion);
            // A numeric measurement is written with the round-trip format under the invariant
            // culture, so 0.1 stays "0.1" regardless of locale; otherwise the text value is used,
            // and a missing measurement leaves the value, unit and quality cells empty.
            rows.Add(new[]{result.Status.ToString(),result.RuleId,result.RuleVersion.ToString(),rule?.Title??"",result.SubjectKey??"",result.Verdict.ToString(),result.ProvisionalVerdict?.ToString()??"",result.Measurement?.Value?.ToString("R",System.Globalization.CultureInfo.InvariantCulture)??result.Measurement?.TextValue??"",result.Measurement?.Unit??"",result.Measurement?.Quality.ToString()??"",string.Join(", ",result.ReasonCodes),result.Message??"",rule?.LawReference??""});
        }
        Write("xl/worksheets/sheet1.xml",Sheet(rows));
        var info=new List<string[]>{new[]{"항목","값"},new[]{"Run ID",archive.Run.RunId},new[]{"문서",archive.Snapshot.Project.Title},new[]{"검토 시각",archive.Run.StartedAt.ToString("O")},new[]{"기준일",archive.Run.BaseDate.ToString("yyyy-MM-dd")},new[]{"패키지",archive.Run.PackageId},new[]{"프로필",archive.Run.ProfileName??"일반"},new[]{"엔진",archive.Run.EngineVersion}};
        // The readiness summary is split on newline and blank lines are dropped, so each remaining
        // line becomes its own labelled row.
        foreach(var line in ReadinessSummary.Build(archive.Run,archive.Package).Split('\n').Where(x=>x.Length>0))info.Add(new[]{"모델 점검",line});
        Write("xl/worksheets/sheet2.xml",Sheet(info));

        // Expects a non-empty list whose first row is the header, because the column count and
        // filter range are both taken from all[0].
        static XDocument Sheet(IEnumerable<string[]> rows)
        {
            var all=rows.ToList();
            // Freezes row 1, applies width 24 to every header column, and writes each value as an
            // inline string cell. Cell letters come from 'A'+j, one character per column, so the
            // 13 result columns run A to M. With a header and two results the filter covers
            // "A1:M3".
            return new XDocument(new XElement(S+"worksheet",new XElement(S+"sheetViews",new XElement(S+"sheetView",new XAttribute("workbookViewId","0"),new XElement(S+"pane",new XAttribute("ySplit","1"),new XAttribute("topLeftCell","A2"),new XAttribute("activePane","bottomLeft"),new XAttribute("state","frozen")))),new XElement(S+"cols",new XElement(S+"col",new XAttribute("min","1"),new XAttribute("max",all[0].Length),new XAttribute("width","24"),new XAttribute("customWidth","1"))),new XElement(S+"sheetData",all.Select((row,i)=>new XElement(S+"row",new XAttribute("r",i+1),row.Select((value,j)=>new XElement(S+"c",new XAttribute("r",((char)(65+j))+(i+1).ToString()),new XAttribute("t","inlineStr"),new XElement(S+"is",new XElement(S+"t",new XAttribute(XNamespace.Xml+"space","preserve"),Safe(value)))))))),new XElement(S+"autoFilter",new XAttribute("ref","A1:"+((char)(65+all[0].Length-1))+all.Count))));
        }
    }
    // XML 텍스트에 허용되지 않는 제어 문자는 생성 단계에서 제거한다.
    internal static string Safe(string text) => new((text??"").Where(c => c==9 || c==10 || c==13 || c>=32 && c!='\uFFFE' && c!='\uFFFF').Take(32767).ToArray());
}
