/*
 * Builds one self-contained HTML page for a run archive. The page has a heading with the project
 * title and run summary, a line with start time, base date and package, the readiness text from
 * ReadinessSummary, and a table with one row per result joined to its rule. Every dynamic value
 * passes through E for HTML encoding, and a small inline script filters the table as the search
 * box changes. Save writes Render's output to disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Results;

namespace BIMChecker.Core.Reports
{
    /// <summary>단일 실행 결과를 원문 근거·판정 근거와 함께 보여 주는 정적 HTML.</summary>
    public static class HtmlReport
    {
        public static string Render(RunArchive archive)
        {
            var builder = new StringBuilder("<!doctype html><html lang='ko'><meta charset='utf-8'><title>BIM 검토 결과</title><style>body{font:14px sans-serif;margin:32px;color:#18263c}table{border-collapse:collapse;width:100%}th,td{border:1px solid #ccc;padding:8px;text-align:left;vertical-align:top}th{background:#eef3f8}input{padding:8px;width:320px}small{color:#555}</style>");
            builder.Append("<h1>BIM 검토 결과 — ").Append(E(archive.Snapshot.Project.Title)).Append("</h1><p>")
                .Append(E(archive.Run.Summary())).Append("</p>");
            builder.Append("<p>검토 시각 ").Append(E(archive.Run.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"))).Append(" · 기준일 ")
                .Append(E(archive.Run.BaseDate.ToString("yyyy-MM-dd"))).Append(" · 패키지 ").Append(E(archive.Run.PackageId)).Append("</p>");
            builder.Append("<h2>모델 점검</h2><pre style='white-space:pre-wrap'>")
                .Append(E(ReadinessSummary.Build(archive.Run, archive.Package))).Append("</pre>");
            builder.Append("<input id='query' aria-label='결과 검색' placeholder='규칙·상태·요소 검색'>");
            builder.Append("<table><thead><tr><th>상태</th><th>규칙</th><th>대상</th><th>판정·측정 근거</th><th>원문 근거</th></tr></thead><tbody>");
            foreach (var result in archive.Run.Results)
            {
                // A rule matches only when both id and version match the result. When none does,
                // rule is null, and the title, law reference and excerpt cells render empty
                // because E turns null into "".
                var rule = archive.Package.Rules.FirstOrDefault(r => r.RuleId == result.RuleId && r.Version == result.RuleVersion);
                builder.Append("<tr><td>").Append(E(result.Status)).Append("</td><td>")
                    .Append(E(result.RuleId)).Append(" v").Append(result.RuleVersion).Append("<br>")
                    .Append(E(rule?.Title)).Append("</td><td>")
                    .Append(E(result.RoomName ?? result.SubjectKey))
                    .Append("</td><td>").Append(E(result.Message))
                    .Append("<br><small>").Append(E(result.Measurement?.Source)).Append(" / ").Append(E(result.Measurement?.Quality))
                    .Append("<br>").Append(E(string.Join(", ", result.ReasonCodes))).Append("</small></td><td>")
                    .Append(E(rule?.LawReference)).Append("<br>").Append(E(rule?.EvidenceExcerpt)).Append("</td></tr>");
            }
            // The filter hides every body row whose text content, lowercased, does not contain the
            // lowercased query. An empty query matches every row, so clearing the box shows all
            // rows again.
            builder.Append("</tbody></table><script>document.getElementById('query').addEventListener('input',function(){let q=this.value.toLowerCase();document.querySelectorAll('tbody tr').forEach(r=>r.hidden=!r.textContent.toLowerCase().includes(q));});</script></html>");
            return builder.ToString();
        }

        /// <summary>
        /// UTF8Encoding(false) writes no byte-order mark. File.WriteAllText replaces an existing
        /// file at path, unlike the checklist export, which refuses to overwrite.
        /// </summary>
        public static void Save(RunArchive archive, string path) => File.WriteAllText(path, Render(archive), new UTF8Encoding(false));
        /// <summary>
        /// Null becomes "", and anything else goes through ToString before encoding. This is why
        /// callers can pass nullable rule fields and non-string values such as Status directly.
        /// </summary>
        internal static string E(object value) => WebUtility.HtmlEncode(value?.ToString() ?? "");
    }
}
