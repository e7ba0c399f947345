using System.Collections.Generic;
using System.IO;
using BIMChecker.Core.Measures;
using Newtonsoft.Json;

namespace BIMChecker.Core.Rules
{
    /// <summary>
    /// "실제 계산에 쓰일 파라미터"를 모델에서 찾아낸 후보 —
    /// "지목을 돕는 참고"로만 쓰인다. 후보를 고르거나 붙이는 동작은 사람 몫이고,
    /// 이 모듈은 계산·화면과 섞지 않는다.
    /// </summary>
    public sealed class ParameterCandidate
    {
        public string Name { get; set; } = "";
        public string SharedGuid { get; set; }
        public string BuiltIn { get; set; }
        public string Category { get; set; } = "";
        /// <summary>"instance" 또는 "type" — 판정에 중요.</summary>
        public string ApplyTo { get; set; } = "instance";
        /// <summary>String/Double/Integer/YesNo/ElementId — 판정을 구분해 읽을 수 있어야 뜻이 있다.</summary>
        public string ValueKind { get; set; } = "";
        public string Sample { get; set; } = "";
        public string SourceDocument { get; set; } = "";
        public string LinkPath { get; set; } = "";
        public string Phase { get; set; } = "";

        /// <summary>
        /// The source label prefers the shared GUID, then the built-in name, then a name-only
        /// marker. An empty LinkPath means the host document.
        /// </summary>
        public string Display =>
            $"{Name} · {ApplyTo} · {ValueKind} · {Sample} · {(SharedGuid ?? BuiltIn ?? "이름 연결")} · " +
            $"{SourceDocument}{(LinkPath.Length == 0 ? " (호스트)" : " (링크 " + LinkPath + ")")}";

        /// <summary>
        /// 후보를 측정항목·공용 규칙 원본에 쓰는 지목 형태로 정리한다(후보만으로 저장하지 않는다).
        /// 여기서 무엇을 저장하지는 않는다 — 저장은 측정항목/규칙 정의 쪽(<see cref="RuleAuthoringStore"/> +
        /// <see cref="PackageStore"/>)이 하고, 미리보기는 사람이 검수한다.
        /// </summary>
        public void Apply(MeasureMap map)
        {
            // Exactly one identifier is kept. Precedence is shared GUID, then built-in parameter,
            // then name, and the lower-priority fields are cleared to null.
            map.SharedParamGuid = SharedGuid;
            map.BuiltInParam = SharedGuid == null ? BuiltIn : null;
            map.ParameterName = SharedGuid == null && BuiltIn == null ? Name : null;
            map.ApplyTo = ApplyTo;
        }
    }

    /// <summary>
    /// 탐색을 밀어붙이지 않는다 — 표본 요소 수·배치 수·시간이 예산을 넘기면 멈추고 멈춘 곳을 말한다.
    /// </summary>
    public sealed class CandidateScanResult
    {
        public List<ParameterCandidate> Candidates { get; set; } = new List<ParameterCandidate>();
        public int SampledElements { get; set; }
        /// <summary>방문한 배치(호스트 포함). 한 문서를 여러 링크 인스턴스로 넣으면 이름이 부풀려질 수 있어 구분해 보인다.</summary>
        public int VisitedPlacements { get; set; }
        public List<string> Diagnostics { get; set; } = new List<string>();
        public string Phase { get; set; } = "";

        /// <summary>
        /// The limits in this text are fixed wording and are not read from the scan.
        /// </summary>
        public string Summary =>
            $"후보 {Candidates.Count}개 · 문서 배치 {VisitedPlacements}개 · 표본 요소 {SampledElements}개 (배치당 최대 200개, 총 2,000개) · 진단 {Diagnostics.Count}건";
    }

    /// <summary>
    /// 검수 전 규칙 세트 — install 산출물이 아니라 저작 UI의 작업 형식이다.
    /// 로컬의 <c>preview_rules.json</c>에 쓰이며 운영 패키지가 아니므로 표준 규칙 아래로 병합하지 않고,
    /// 저작 도구 밖에서는 칩이나 굵은 마크처럼 읽히지 않게 비주얼을 주지 않는다.
    /// 그렇다 해도 문서 창·Create 모델에는 올리지 않는다 — 읽을 도구를 만들기 전까지는 쓰이지 않는 파일.
    /// </summary>
    public sealed class PreviewRuleSet
    {
        /// <summary>저작 UI만 쓰는 종류 표식 — 검수 CLI가 이 파일을 받아들이지 않게 install 경로와 갈라 둔다.</summary>
        public const string KindValue = "preview_rules";

        /// <summary>
        /// This marker separates preview files from install outputs and defaults to preview_rules.
        /// </summary>
        [JsonProperty("kind")] public string Kind { get; set; } = KindValue;
        [JsonProperty("preview_id")] public string PreviewId { get; set; } = string.Empty;
        [JsonProperty("built_at")] public System.DateTime BuiltAt { get; set; }
        [JsonProperty("source")] public string Source { get; set; }
        [JsonProperty("note")] public string Note { get; set; }
        [JsonProperty("rules")] public List<RuleDefinition> Rules { get; set; } = new List<RuleDefinition>();
        [JsonProperty("measures")] public List<MeasureDefinition> Measures { get; set; } = new List<MeasureDefinition>();
    }

    /// <summary>저작 UI에서 검수 전 규칙을 워크스페이스에 합치는 결과.</summary>
    public sealed class PreviewMergeReport
    {
        public string Path { get; set; }
        public string PreviewId { get; set; }
        public List<string> Added { get; } = new List<string>();
        public List<string> Skipped { get; } = new List<string>();
        public string Error { get; set; }

        public string Describe()
        {
            // A read error takes priority over counts, so a partly filled report is not described
            // as a preview.
            if (Error != null) return "검수 전 규칙을 읽지 못했습니다: " + Error;
            return $"검수 전 규칙 {Added.Count}개 미리보기" + (Skipped.Count == 0 ? "" : $" · 제외 {Skipped.Count}개");
        }
    }
}
