/*
 * Checks the report writers against one archived smoke run, whose project title holds angle
 * brackets to test escaping. Archive wraps CheckEngineTests.SmokeRun in a RunArchive, and each
 * test renders or saves it. Workbooks are opened as zip archives; Entry parses one part and Cells
 * flattens its rows, both matching XML by local name so namespaces don't matter.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using BIMChecker.Core.Reports;
using BIMChecker.Core.Results;
using Xunit;

namespace BIMChecker.Tests;

public class ReportTests
{
    static RunArchive Archive()
    {
        var (package, model, project, run) = CheckEngineTests.SmokeRun();
        model.Project.Title = "Sample <house>";
        return new RunArchive { Run = run, Snapshot = model, Context = project, Package = package };
    }

    /// <summary>
    /// Each call makes its own uniquely named folder, so files from separate tests or runs never
    /// meet.
    /// </summary>
    static string TempFile(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bimchecker-" + Guid.NewGuid().ToString("N"))).FullName, name);

    /// <summary>
    /// The part must exist; a missing entry fails with a null reference instead of an assertion.
    /// </summary>
    internal static XDocument Entry(ZipArchive zip, string name) { using var s = zip.GetEntry(name)!.Open(); return XDocument.Load(s); }

    /// <summary>
    /// Each cell becomes the joined text of its t elements; a cell holding only a v value yields
    /// "", so r[7] == "8" passes only if the count is written as text.
    /// </summary>
    internal static string[][] Cells(XDocument sheet) => sheet.Descendants().Where(e => e.Name.LocalName == "row")
        .Select(r => r.Elements().Select(c => string.Concat(c.Descendants().Where(t => t.Name.LocalName == "t").Select(t => t.Value))).ToArray()).ToArray();

    [Fact]
    public void ExcelReportWritesOneRowPerResult()
    {
        var archive = Archive();
        var path = TempFile("report.xlsx");
        ExcelReport.Save(archive, path);
        using var zip = ZipFile.OpenRead(path);
        var rows = Cells(Entry(zip, "xl/worksheets/sheet1.xml"));
        Assert.Equal("상태", rows[0][0]);
        // One header row plus one row per result.
        Assert.Equal(archive.Run.Results.Count + 1, rows.Length);
        Assert.Contains(rows, r => r[0] == "Fail" && r[1] == "TEST-ROOM-AREA" && r[7] == "8");
        Assert.Contains(Cells(Entry(zip, "xl/worksheets/sheet2.xml")), r => r[0] == "Run ID" && r[1] == archive.Run.RunId);
        // A second save to a path that already exists throws rather than overwriting the file.
        Assert.Throws<IOException>(() => ExcelReport.Save(archive, path));
    }

    [Fact]
    public void ChecklistWorkbookHasMergedTitleFrozenHeaderAndStyles()
    {
        var bytes = LhChecklistExcel.Render(Archive(), ChecklistTemplate.Default());
        using var zip = new ZipArchive(new MemoryStream(bytes));
        var sheet = Entry(zip, "xl/worksheets/sheet1.xml");
        var rows = Cells(sheet);
        Assert.Equal(ChecklistTemplate.Default().Title, rows[0][0]);
        Assert.Contains(sheet.Descendants().Where(e => e.Name.LocalName == "mergeCell"), m => m.Attribute("ref")!.Value.StartsWith("A1:"));
        var pane = sheet.Descendants().Single(e => e.Name.LocalName == "pane");
        var header = rows.Select((r, i) => (r, i)).First(x => x.r.SequenceEqual(ChecklistTemplate.Default().Columns.Select(c => c.Header))).i;
        // ySplit is the header's 1-based row number, so rows up to and including the header stay
        // frozen; a header at index 2 gives "3".
        Assert.Equal((header + 1).ToString(), pane.Attribute("ySplit")!.Value);
        // The style sheet holds exactly seven cell formats.
        Assert.Equal(7, Entry(zip, "xl/styles.xml").Descendants().Single(e => e.Name.LocalName == "cellXfs").Elements().Count());
        Assert.Contains("Sample <house>", Entry(zip, "docProps/core.xml").Root!.Value);
        Assert.Equal(new[] { "체크리스트", "실행 정보" }, Entry(zip, "xl/workbook.xml").Descendants().Where(e => e.Name.LocalName == "sheet").Select(e => e.Attribute("name")!.Value));
    }

    [Fact]
    public void HtmlReportEscapesModelText()
    {
        var html = HtmlReport.Render(Archive());
        Assert.Contains("Sample &lt;house&gt;", html);
        // The raw title must not appear anywhere, not just in the escaped form.
        Assert.DoesNotContain("<house>", html);
        Assert.Contains("TEST-ROOM-AREA", html);
    }

    [Fact]
    public void MitetraResultsAndModelDatabaseRoundTrip()
    {
        var archive = Archive();
        var path = TempFile("run.bimcheck.json");
        MitetraResultExport.Save(MitetraResultExport.Build(archive, "guid-1"), path);
        var byHost = MitetraResultExport.StatusByHostId(MitetraResultExport.Load(path));
        // Results are keyed by host element id: element 2 failed and element 1 passed.
        Assert.Equal("Fail", byHost[2]);
        Assert.Equal("Pass", byHost[1]);

        var db = TempFile("model.db");
        MitetraModelDatabase.Save(MitetraModelDatabase.Create(archive.Snapshot, archive.Context, "guid-1"), db);
        var loaded = MitetraModelDatabase.Load(db);
        Assert.Equal(archive.Snapshot.SnapshotId, loaded.Snapshot.SnapshotId);
        Assert.Equal(2, loaded.Snapshot.Rooms.Count);
    }

    [Fact]
    public void DiagnosticSummaryCountsWithoutProjectText()
    {
        var archive = Archive();
        var json = DiagnosticSummary.Create(archive);
        Assert.Equal(archive.Run.Results.Count, (int)json["result_count"]!);
        Assert.Equal(2, (int)json["status_counts"]!["NoData"]!);
        // The summary carries counts only, with no project title and no element keys such as
        // doc//R1.
        Assert.DoesNotContain("Sample", json.ToString());
        Assert.DoesNotContain("doc//R1", json.ToString());
    }
}
