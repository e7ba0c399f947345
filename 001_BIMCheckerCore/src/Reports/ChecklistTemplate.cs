/*
 * Defines a checklist report layout that can be loaded from JSON. A layout has header rows with
 * {placeholder} cells, an ordered list of columns keyed to fixed result fields, an optional domain
 * grouping, and display labels for statuses. Two factory methods build the built-in layouts, while
 * Load and Parse read an external one and let Validate reject it before it is returned.
 * StatusLabel turns a DisplayStatus into the report text and falls back to the enum name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BIMChecker.Core.Results;
using Newtonsoft.Json;

namespace BIMChecker.Core.Reports
{
    /// <summary>
    /// 외부 JSON 으로 정의하는 체크리스트 서식(헤더 블록 + 열 + 상태 표기).
    ///
    /// 열 key 는 검토 결과에서 오는 고정 필드다. 자유 텍스트는 {placeholder} 로 헤더 블록
    /// 안에만 쓸 수 있으며 값과 열 key 는 API 에서 고정한다.
    /// </summary>
    public sealed class ChecklistTemplate
    {
        /// <summary>결과·보고서에 찍는 식별자 — 템플릿마다 바뀌어야 한다.</summary>
        [JsonProperty("template_id")]
        public string TemplateId { get; set; } = "generic-checklist-v1";

        /// <summary>
        /// Properties missing from the JSON keep these initializer values, because the deserializer
        /// fills a default-constructed instance, so a template file without title still shows this
        /// generic title.
        /// </summary>
        [JsonProperty("title")]
        public string Title { get; set; } = "일반 체크리스트(LH 공식 양식 미확인)";

        /// <summary>양식 출처·검토 필요 기록.</summary>
        [JsonProperty("source_note")]
        public string SourceNote { get; set; } = "";

        /// <summary>LH 공식 제출 양식으로 확인됐는지. 일반 양식은 false, LH 양식 준용은 false 다.</summary>
        [JsonProperty("official_form")]
        public bool OfficialForm { get; set; }

        /// <summary>행 묶음 기준. null 또는 "domain" 만 허용한다.</summary>
        [JsonProperty("group_by")]
        public string GroupBy { get; set; }

        /// <summary>헤더 블록. {placeholder} 를 쓸 수 있다(Placeholders 참고).</summary>
        [JsonProperty("header_rows")]
        public List<List<string>> HeaderRows { get; set; } = new List<List<string>>();

        /// <summary>
        /// List order is the order of report columns; Validate requires each Key to be in KnownKeys
        /// and each Width to be above zero.
        /// </summary>
        [JsonProperty("columns")]
        public List<ChecklistColumn> Columns { get; set; } = new List<ChecklistColumn>();

        /// <summary>
        /// Keys are DisplayStatus names matched exactly and values are the printed text;
        /// StatusLabel falls back to the name when a key is absent or its value is empty.
        /// </summary>
        [JsonProperty("status_labels")]
        public Dictionary<string, string> StatusLabels { get; set; } = new Dictionary<string, string>();

        /// <summary>LH 「건축법규 체크리스트」 행 단위 양식(항목·조항·대상·법규 내용·적용 내용 등).</summary>
        public static ChecklistTemplate LhRule2() => new ChecklistTemplate
        {
            TemplateId = "lh-rule2-checklist-v1",
            Title = "건축법규 체크리스트 (LH-Rule2 양식 준용, 공식 제출 서식 아님)",
            OfficialForm = false,
            SourceNote = "양식 출처: LH-Rule2.pdf '1. 건축법규 체크리스트' "
                       + "(항목·조항·대상·법규 내용·적용 내용). 규칙 1건 = 1행으로 재구성했으며 LH 공식 "
                       + "BIM 제출 서식이 아닙니다. 판정은 합성/검수 상태에 따라 참고용일 수 있습니다.",
            HeaderRows = new List<List<string>>
            {
                new List<string>{ "프로젝트", "{project_title}", "", "기준일", "{base_date}" },
                new List<string>{ "규칙 패키지", "{package_id}", "", "검토 시각", "{started_at}" },
                new List<string>{ "매핑 프로필", "{profile}", "", "Run ID", "{run_id}" },
            },
            Columns = new List<ChecklistColumn>
            {
                new ChecklistColumn { Key = "category",     Header = "항 목",        Width = 18 },
                new ChecklistColumn { Key = "law_reference",Header = "조 항",        Width = 22 },
                new ChecklistColumn { Key = "subject",      Header = "대 상",        Width = 20 },
                new ChecklistColumn { Key = "description",  Header = "법 규 내 용",  Width = 60 },
                new ChecklistColumn { Key = "applied",      Header = "적 용 내 용",  Width = 44 },
                new ChecklistColumn { Key = "rule_id",      Header = "규칙 ID",      Width = 20 },
                // 검토자가 표시하는 확인란이다.
                new ChecklistColumn { Key = "manual_note",  Header = "검토자 확인",  Width = 24 },
            },
            GroupBy = "domain",
            StatusLabels = new Dictionary<string, string>
            {
                { "Pass", "적합" }, { "Fail", "부적합" }, { "Warning", "확인 필요" },
                { "NoData", "자료 없음" }, { "Manual", "수동 검토" },
                { "NotApplicable", "해당 없음" }, { "Error", "오류" },
            },
        };

        /// <summary>허용하는 열 key.</summary>
        public static readonly string[] KnownKeys = new[]
        {
            "rule_id", "title", "law_reference", "status", "verdict", "measured",
            "unit", "threshold", "subject", "message", "reason_codes", "manual_note",
            // LH 「건축법규 체크리스트」 행 단위 양식.
            "category", "description", "evidence",
            // LH-Rule2의 「적 용 내 용」.
            "applied",
        };

        /// <summary>
        /// Lists the tokens that cells in HeaderRows may contain.
        /// </summary>
        public static readonly string[] Placeholders = new[]
        {
            "{project_title}", "{base_date}", "{started_at}", "{run_id}", "{package_id}",
            "{profile}", "{engine_version}", "{generated_at}", "{template_id}",
        };

        /// <summary>
        /// The built-in fallback layout gives one row per result, with status, verdict and
        /// measured/threshold columns, grouped by domain; it shares header rows and status labels
        /// with LhRule2 but uses different columns.
        /// </summary>
        public static ChecklistTemplate Default() => new ChecklistTemplate
        {
            TemplateId = "generic-checklist-v1",
            Title = "일반 체크리스트(LH 공식 양식 미확인)",
            SourceNote = "LH 공식 제출 양식은 확보되지 않았습니다. 본 양식은 Garnevia BIMChecker 의 "
                       + "일반 체크리스트이며, 실제 제출 양식 확보 후 템플릿 JSON 을 교체하십시오.",
            HeaderRows = new List<List<string>>
            {
                new List<string>{ "프로젝트", "{project_title}", "", "기준일", "{base_date}" },
                new List<string>{ "규칙 패키지", "{package_id}", "", "검토 시각", "{started_at}" },
                new List<string>{ "매핑 프로필", "{profile}", "", "Run ID", "{run_id}" },
            },
            Columns = new List<ChecklistColumn>
            {
                new ChecklistColumn { Key = "rule_id", Header = "규칙 ID", Width = 22 },
                new ChecklistColumn { Key = "title", Header = "검토 항목", Width = 34 },
                new ChecklistColumn { Key = "law_reference", Header = "법규 근거", Width = 28 },
                new ChecklistColumn { Key = "subject", Header = "대상", Width = 18 },
                new ChecklistColumn { Key = "status", Header = "상태", Width = 12 },
                new ChecklistColumn { Key = "verdict", Header = "판정", Width = 14 },
                new ChecklistColumn { Key = "measured", Header = "측정값", Width = 12 },
                new ChecklistColumn { Key = "unit", Header = "단위", Width = 8 },
                new ChecklistColumn { Key = "threshold", Header = "기준값", Width = 12 },
                new ChecklistColumn { Key = "message", Header = "판정·측정 근거", Width = 44 },
                new ChecklistColumn { Key = "reason_codes", Header = "사유 코드", Width = 22 },
                // 빈 열 — 검토자가 확인란으로 채운다.
                new ChecklistColumn { Key = "manual_note", Header = "검토자 확인(수기)", Width = 28 },
            },
            GroupBy = "domain",
            StatusLabels = new Dictionary<string, string>
            {
                { "Pass", "적합" }, { "Fail", "부적합" }, { "Warning", "확인 필요" },
                { "NoData", "자료 없음" }, { "Manual", "수동 검토" },
                { "NotApplicable", "해당 없음" }, { "Error", "오류" },
            },
        };

        // ----- 로딩·검증 ---------------------------------------------------

        /// <summary>파일에서 템플릿을 읽는다. 내용이 잘못되면 InvalidDataException.</summary>
        public static ChecklistTemplate Load(string path)
            => Parse(File.ReadAllText(path, Encoding.UTF8));

        /// <summary>
        /// A template comes back only if it deserializes and Validate reports no errors, and every
        /// error is joined into one exception message.
        /// </summary>
        public static ChecklistTemplate Parse(string json)
        {
            // An omitted template_id keeps the generic default id, so only an explicitly blank or
            // null template_id fails validation.
            var template = JsonConvert.DeserializeObject<ChecklistTemplate>(json);
            // The deserializer yields null for input such as the JSON literal null, which leaves
            // no object to validate.
            if (template == null)
                throw new InvalidDataException("체크리스트 템플릿을 읽을 수 없습니다.");
            var errors = template.Validate();
            if (errors.Count > 0)
                throw new InvalidDataException("체크리스트 템플릿 오류: " + string.Join("; ", errors));
            return template;
        }

        /// <summary>
        /// Writes the same JsonProperty names that Parse reads, so the output of Default().ToJson()
        /// can be edited and loaded back.
        /// </summary>
        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented);

        /// <summary>template_id, 열 key·너비, group_by 를 검사해 오류 목록을 돌려준다.</summary>
        public IList<string> Validate()
        {
            // Collects every problem instead of stopping at the first, so a single load failure
            // lists all of them.
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(TemplateId))
                errors.Add("template_id 가 비어 있습니다.");
            if (Columns == null || Columns.Count == 0)
                errors.Add("columns 가 비어 있습니다.");
            else
            {
                foreach (var column in Columns)
                {
                    // A null column or blank key is reported once and then skipped, so its key and
                    // width are not checked further.
                    if (column == null || string.IsNullOrWhiteSpace(column.Key))
                    {
                        errors.Add("열 key 가 비어 있습니다.");
                        continue;
                    }
                    // Key matching is case-sensitive; for example "Rule_ID" is rejected, and the
                    // message lists every allowed key.
                    if (!KnownKeys.Contains(column.Key))
                        errors.Add($"지원하지 않는 열 key: {column.Key} (허용: {string.Join(", ", KnownKeys)})");
                    // Zero or negative widths are rejected; for example Width = 0 on rule_id adds
                    // one error naming rule_id.
                    if (column.Width <= 0)
                        errors.Add($"열 너비는 0 보다 커야 합니다: {column.Key}");
                }
            }
            // Null turns grouping off; any value other than exactly "domain" is an error.
            if (GroupBy != null && GroupBy != "domain")
                errors.Add("group_by 는 \"domain\" 또는 null 만 지원합니다.");
            return errors;
        }

        /// <summary>DisplayStatus 의 표시 라벨.</summary>
        public string StatusLabel(DisplayStatus status)
        {
            // The lookup uses the enum name, so a status named Fail reads the "Fail" entry. A null
            // dictionary, a missing key or an empty label all return the name itself, so the cell
            // is never blank.
            if (StatusLabels == null || !StatusLabels.TryGetValue(status.ToString(), out var label) || string.IsNullOrEmpty(label))
                return status.ToString();
            return label;
        }
    }
}
