/*
 * Turns a run archive into a two-sheet XLSX workbook laid out by a ChecklistTemplate. Write
 * validates the template and builds the checklist sheet: title, source note, header rows with
 * placeholders filled in, a column header row, then one row per result, optionally grouped under
 * domain divider rows. It then builds an info sheet of run metadata and passes both sheets to
 * XlsxWriter. CellValue maps each template column key to text for one result and its matched rule.
 * Save and Render differ only in the target stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BIMChecker.Core.Results;
using BIMChecker.Core.Reports.Xlsx;
using BIMChecker.Core.Rules;

namespace BIMChecker.Core.Reports
{
    /// <summary>검토서 체크리스트 XLSX 출력. 결과표가 아니라 제출용 검토서다.</summary>
    public static class LhChecklistExcel
    {
        public static void Save(RunArchive archive, string path, ChecklistTemplate template = null)
        {
            // FileMode.CreateNew throws an IOException if the file already exists, so an earlier
            // export is never overwritten.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                Write(archive, stream, template);
        }

        public static byte[] Render(RunArchive archive, ChecklistTemplate template = null)
        {
            using (var stream = new MemoryStream()) { Write(archive, stream, template); return stream.ToArray(); }
        }

        public const string ChecklistSheetName = "체크리스트";
        public const string InfoSheetName = "실행 정보";

        /// <summary>
        /// 체크리스트를 출력한다. <paramref name="template"/>이 없으면 기본 템플릿을 쓴다.
        /// 템플릿 검증에 실패하면 <see cref="InvalidDataException"/>.
        /// </summary>
        public static void Write(RunArchive archive, Stream output, ChecklistTemplate template = null)
        {
            if (archive == null) throw new ArgumentNullException(nameof(archive));
            // A null template falls back to the default. Validation then reports all of its
            // problems together, joined with "; ", before any output is written.
            template = template ?? ChecklistTemplate.Default();
            var errors = template.Validate();
            if (errors.Count > 0)
                throw new InvalidDataException("체크리스트 템플릿 오류: " + string.Join("; ", errors));

            // Read once, so the {generated_at} placeholder and the info sheet's generation time
            // show the same moment.
            var generated = DateTime.Now;
            var vars = Placeholders(archive, template, generated);
            var sheet = new XlsxSheet { Name = ChecklistSheetName };
            int columns = template.Columns.Count;
            // Column indexes here are zero-based, so with five template columns this is the name
            // for index 4. The title, note and domain divider merges all span from A to this
            // column.
            string last = XlsxWriter.ColumnName(columns - 1);
            // 머리말 — 글자는 값으로, 모양은 서식으로.
            sheet.AddRow(3, new[] { template.Title });
            sheet.Merges.Add("A1:" + last + "1");
            // RowHeights is keyed by zero-based row index, so 0 and 1 are the title and
            // source-note rows just added.
            sheet.RowHeights[0] = 26;
            sheet.AddRow(6, new[] { template.SourceNote });
            sheet.Merges.Add("A2:" + last + "2");
            sheet.RowHeights[1] = 30;
            foreach (var headRow in template.HeaderRows ?? new List<List<string>>())
            {
                // 왼쪽 라벨(자리표시자가 없고 오른쪽 칸이 비어 있지 않은 것)만 강조한다.
                var cells = new List<XlsxCell>();
                for (int i = 0; i < headRow.Count; i++)
                {
                    var text = headRow[i] ?? "";
                    // Example: for the header row ["Project", "{project_title}"], cell 0 is
                    // non-empty, has no brace and has a non-empty right neighbour, so it gets
                    // style 5. Cell 1 has a brace, is substituted and gets style 0. The last cell
                    // in a row is never a label.
                    bool label = text.Length > 0 && !text.Contains("{") && i + 1 < headRow.Count && !string.IsNullOrEmpty(headRow[i + 1]);
                    cells.Add(new XlsxCell(Substitute(text, vars), label ? 5 : 0));
                }
                sheet.AddRow(cells.ToArray());
            }
            // The row count before the column header is added is that header's zero-based index.
            // For example, title, note and two header rows give 4, so the header lands on sheet
            // row 5.
            int headerReference = sheet.Rows.Count;
            sheet.AddRow(1, template.Columns.Select(c => c.Header));
            // Each result is paired with its rule by id and version, with null when no rule
            // matches. The pairing is done once, so grouping and every column lookup reuse it.
            var reviewed = archive.Run.Results
                .Select(result => (Result: result, Rule: archive.Package.Rules.FirstOrDefault(r => r.RuleId == result.RuleId && r.Version == result.RuleVersion)))
                .ToList();
            if (template.GroupBy == "domain")
            {
                // Results without a rule, or whose rule has no domain, fall into the "" group.
                // GroupBy keeps groups in the order their first member appears in the run.
                foreach (var group in reviewed.GroupBy(x => x.Rule?.Domain ?? ""))
                {
                    var divider = sheet.AddRow(4, System.Linq.Enumerable.Repeat("", columns));
                    divider[0] = new XlsxCell(DomainLabel(group.Key) + " (" + group.Count() + "건)", 4);
                    // After AddRow, the row count equals the divider's one-based row number. The
                    // merge therefore covers exactly this divider row across all columns.
                    sheet.Merges.Add("A" + (sheet.Rows.Count) + ":" + last + sheet.Rows.Count);
                    foreach (var (result, rule) in group)
                        sheet.AddRow(2, template.Columns.Select(c => CellValue(c.Key, result, rule, template)));
                }
            }
            else
            {
                foreach (var (result, rule) in reviewed)
                    sheet.AddRow(2, template.Columns.Select(c => CellValue(c.Key, result, rule, template)));
            }
            foreach (var column in template.Columns) sheet.ColumnWidths.Add(column.Width);
            // Freezes every row down to and including the column header. With a header on row 5
            // this is 5.
            sheet.FreezeRows = headerReference + 1;
            // Math.Max keeps the filter range at least one row. With no results it is just the
            // header row, for example A5:E5.
            sheet.AutoFilterRef = "A" + (headerReference + 1) + ":" + last + Math.Max(headerReference + 1, sheet.Rows.Count);

            var info = new XlsxSheet { Name = InfoSheetName };
            info.ColumnWidths.Add(18); info.ColumnWidths.Add(80);
            info.AddRow(1, new[] { "항목", "값" });
            AddInfoRow(info, "Run ID", archive.Run.RunId);
            AddInfoRow(info, "문서", archive.Snapshot.Project.Title);
            AddInfoRow(info, "검토 시각", archive.Run.StartedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            AddInfoRow(info, "기준일", archive.Run.BaseDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddInfoRow(info, "패키지", archive.Run.PackageId);
            AddInfoRow(info, "프로필", archive.Run.ProfileName ?? "일반");
            AddInfoRow(info, "엔진", archive.Run.EngineVersion);
            AddInfoRow(info, "템플릿 ID", template.TemplateId);
            AddInfoRow(info, "공식 서식 여부", template.OfficialForm ? "공식 제출 서식" : "준용 양식 (공식 제출 서식 아님)");
            AddInfoRow(info, "양식 출처", template.SourceNote);
            AddInfoRow(info, "생성 시각", generated.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            AddInfoRow(info, "요약", archive.Run.Summary());
            info.FreezeRows = 1;
            // The checklist sheet comes first and the info sheet second.
            XlsxWriter.Write(output, new[] { sheet, info }, template.Title + " - " + archive.Snapshot.Project.Title, template.SourceNote + " (템플릿 " + template.TemplateId + ")");
        }

        private static void AddInfoRow(XlsxSheet info, string key, string value)
            => info.AddRow(new[] { new XlsxCell(key, 5), new XlsxCell(value ?? "", 2) });

        /// <summary>템플릿 열 하나의 값.</summary>
        public static string CellValue(string key, CheckResult result, RuleDefinition rule, ChecklistTemplate template)
        {
            // Unknown keys throw InvalidDataException, so a template column with an unsupported
            // key fails the whole export, not just one cell.
            switch (key)
            {
                case "rule_id": return result.RuleId + " v" + result.RuleVersion;
                case "title": return rule?.Title ?? "";
                case "category": return string.Join(" / ", new[] { rule?.Category, rule?.Subcategory }.Where(x => !string.IsNullOrWhiteSpace(x)));
                case "law_reference": return rule?.LawReference ?? "";
                // Joins the rule description and, when present, the excerpt prefixed with "원문: ",
                // on separate lines. Blank parts are dropped, so a missing rule yields "".
                case "description": return string.Join("\n", new[] { rule?.Description, string.IsNullOrWhiteSpace(rule?.EvidenceExcerpt) ? null : "원문: " + rule.EvidenceExcerpt }.Where(x => !string.IsNullOrWhiteSpace(x)));
                case "status": return template.StatusLabel(result.Status);
                case "verdict": return VerdictLabel(result.Verdict) + (result.ProvisionalVerdict == null ? "" : " (잠정 " + VerdictLabel(result.ProvisionalVerdict.Value) + ")");
                case "measured":
                    // The result's own Measured value wins. It falls back to the measurement's
                    // numeric value, then its text value, then "".
                    return Number(result.Measured) ?? Number(result.Measurement?.Value) ?? result.Measurement?.TextValue ?? "";
                case "unit": return result.Unit ?? result.Measurement?.Unit ?? rule?.Unit ?? "";
                case "threshold":
                    // A per-result threshold overrides anything on the rule.
                    if (result.Threshold != null) return Number(result.Threshold) ?? "";
                    if (rule == null) return "";
                    if (rule.ThresholdText != null) return rule.ThresholdText;
                    var lo = Number(rule.Threshold);
                    var hi = Number(rule.ThresholdMax);
                    if (lo == null) return "";
                    // Example: Operator ">=", Threshold 2.4 and no ThresholdMax give ">= 2.4".
                    // With ThresholdMax 3 the text becomes ">= 2.4 ~ 3". Without a lower bound the
                    // cell is empty, even if ThresholdMax is set.
                    return rule.Operator + " " + lo + (hi == null ? "" : " ~ " + hi);
                case "subject": return string.IsNullOrEmpty(result.RoomName) ? result.SubjectKey ?? "" : result.RoomName;
                case "message": return result.Message ?? "";
                case "reason_codes": return string.Join(", ", result.ReasonCodes);
                case "applied":
                {
                    // Reuses the measured, unit and threshold cases, so "applied" follows exactly
                    // the same fallbacks.
                    var measured = CellValue("measured", result, rule, template);
                    var unit = CellValue("unit", result, rule, template);
                    var threshold = CellValue("threshold", result, rule, template);
                    // Example: measured "2.3", unit "m" and threshold ">= 2.4" give " · 측정 2.3 m
                    // (기준 >= 2.4 m)". If measured is empty, the threshold part is dropped too.
                    var applied = measured.Length == 0 ? "" : " · 측정 " + measured + (unit.Length == 0 ? "" : " " + unit)
                        + (threshold.Length == 0 ? "" : " (기준 " + threshold + (unit.Length == 0 ? "" : " " + unit) + ")");
                    return template.StatusLabel(result.Status) + applied
                        + (string.IsNullOrEmpty(result.Message) ? "" : " · " + result.Message);
                }
                case "evidence": return rule?.EvidenceExcerpt ?? "";
                // Always empty, so the cell is left blank.
                case "manual_note": return "";
                default: throw new InvalidDataException("지원하지 않는 열 key: " + key);
            }
        }

        /// <summary>
        /// Invariant culture, with at most three decimals and no trailing zeros. For example, 2.5
        /// becomes "2.5", 1.23456 becomes "1.235" and 3.0 becomes "3".
        /// </summary>
        private static string Number(double? value) => value == null ? null : value.Value.ToString("0.###", CultureInfo.InvariantCulture);
        private static string VerdictLabel(Verdict verdict)
        {
            switch (verdict)
            {
                case Verdict.Pass: return "만족";
                case Verdict.Fail: return "미달";
                case Verdict.Manual: return "수동";
                // Any other enum value falls through to this label.
                default: return "보류";
            }
        }
        private static string DomainLabel(string domain)
        {
            switch (domain)
            {
                case "arch": return "건축";
                case "fire": return "소방";
                case "mep": return "기계설비";
                case "elec": return "전기";
                case "site": return "대지·토목";
                case "struct": return "구조";
                // An unlisted code is shown as it stands. Only the empty key used for rules with
                // no domain gets the "분류 없음" label.
                default: return domain == "" ? "분류 없음" : domain;
            }
        }

        /// <summary>양식 머리말에 채우는 값. 제목 칸에 붙여 놓은 고정 문구는 `template.title`의 일이다.</summary>
        private static Dictionary<string, string> Placeholders(RunArchive archive, ChecklistTemplate template, DateTime generated)
            => new Dictionary<string, string>
            {
                ["{project_title}"] = archive.Snapshot.Project.Title ?? "",
                ["{base_date}"] = archive.Run.BaseDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["{started_at}"] = archive.Run.StartedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["{run_id}"] = archive.Run.RunId,
                ["{package_id}"] = archive.Run.PackageId,
                ["{profile}"] = archive.Run.ProfileName ?? "일반",
                ["{engine_version}"] = archive.Run.EngineVersion,
                ["{generated_at}"] = generated.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["{template_id}"] = template.TemplateId,
            };

        /// <summary>
        /// Plain replacement of every occurrence of each key, in dictionary order. Text with no
        /// known placeholder is returned unchanged, and an unknown {name} stays in the output
        /// literally.
        /// </summary>
        private static string Substitute(string text, Dictionary<string, string> values)
        {
            foreach (var pair in values) text = text.Replace(pair.Key, pair.Value);
            return text;
        }
    }
}
