/*
 * Edits the per-document project conditions and rule-package choice held in the passed-in
 * ProjectContext, and shows model estimates next to each input. Estimates put into inputs are
 * remembered in _autoInputs and marked in Context.Estimated and Context.Approximate, so a later
 * edit, phase change or save can tell model values from manual ones. The constructor loads the
 * rule package before filling the conditions and review settings, because the sido list and
 * profile list come from it. Several buttons open sub-dialogs on a model extracted for the
 * selected phase and write their results straight into Context. Save_Click validates and copies
 * the inputs back, then sets Saved and closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Licensing;

namespace BIMChecker.Revit.UI
{
    /// <summary>검토 설정 창 — 문서별 프로젝트 조건 + 규칙 패키지 선택.</summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Short keys for the eight estimate-backed inputs. ContextKey maps each to the name kept
        /// in Context.Estimated and Approximate, and InputValue reads its control as a string.
        /// UseAllEstimates_Click applies them in this order.
        /// </summary>
        private static readonly string[] EstimateKeys = { "use", "jur", "floors", "gross", "site", "households", "fire", "sp" };

        /// <summary>Revit 모델에서 추정한 프로젝트 조건값.</summary>
        private ProjectEstimate _est;
        /// <summary>
        /// Takes a phase name and returns a fresh estimate. When null, Phase_Changed returns at
        /// once and does no reset.
        /// </summary>
        private readonly Func<string, ProjectEstimate> _refreshEstimate;
        /// <summary>
        /// Takes a category and a phase name. EditProfile_Click wraps it so the phase is bound when
        /// the editor calls it.
        /// </summary>
        private readonly Func<string, string, CandidateScanResult> _scanCandidates;
        /// <summary>
        /// Takes a phase name and returns the extracted model. When null, the room-legal,
        /// dimension, review-input and room-scope buttons only show a status message.
        /// </summary>
        private readonly Func<string, ExtractModel> _extractScopes;
        /// <summary>
        /// Shared add-in settings. The preview toggle, package selection, mapping editor and
        /// opening-percent callback save it immediately, whatever the Save button does.
        /// </summary>
        private readonly AddinSettings _settings;
        /// <summary>
        /// Null when no package path resolves or loading throws. FillReviewSettings then offers
        /// only the default profile and disables profile editing.
        /// </summary>
        private RulePackage _pkg;
        private string _pkgPath;
        /// <summary>
        /// Set while ShowPreviewRules writes the checkbox, so PreviewRules_Changed ignores that
        /// programmatic change instead of saving and redrawing again.
        /// </summary>
        private bool _previewLoading;
        /// <summary>
        /// Maps an estimate key to the control value recorded when the estimate was filled in. A
        /// later value that differs means the user edited the field.
        /// </summary>
        private readonly Dictionary<string, string> _autoInputs = new Dictionary<string, string>();

        /// <summary>확인 → 저장. 취소 → 변경 없이 닫기.</summary>
        public bool Saved { get; private set; }
        /// <summary>
        /// Mutated in place. Sub-dialog results and ReadProjectConditions write straight into this
        /// instance, while Saved only records whether Save passed validation.
        /// </summary>
        public ProjectContext Context { get; }

        /// <summary>설정창에서도 파라미터를 추가하는 연결. 호출 측이 그 일을 맡고 결과 문구를 돌려준다.</summary>
        public Func<IReadOnlyList<string>, string> AddLawParameters { get; set; }

        /// <summary>검수 전 규칙 미리보기의 켜짐 상태와 규칙 파일 정보를 표시한다.</summary>
        private void ShowPreviewRules()
        {
            // The assignment below can raise the checkbox's change handler, so the flag is raised
            // around it.
            _previewLoading = true;
            PreviewRulesBox.IsChecked = _settings.PreviewRules;
            _previewLoading = false;

            // FindLatest yields null when the packages folder holds no preview file, and that case
            // gets its own message.
            string path = PreviewRules.FindLatest(RulePackageLocator.PackagesFolder);
            string file;
            if (path == null)
            {
                file = "검수 전 규칙 파일(preview_rules_*.json)이 패키지 폴더에 없습니다.";
            }
            else
            {
                // A load failure becomes status text rather than an exception, so the constructor,
                // which reaches here through LoadPackage, still completes.
                try
                {
                    var set = PreviewRules.Load(path);
                    // Shows the file name, rule count and build time, for example
                    // "preview_rules_x.json · 검수 전 규칙 12개 (내보낸 시각 …)".
                    file = Path.GetFileName(path) + $" · 검수 전 규칙 {set.Rules.Count}개 (내보낸 시각 {set.BuiltAt:yyyy-MM-dd HH:mm})";
                }
                catch (Exception ex) { file = "검수 전 규칙 파일을 읽지 못했습니다: " + ex.Message; }
            }
            // The on/off prefix follows the saved setting, not the checkbox, and the two always
            // agree after the reset above.
            PreviewRulesStatus.Text = (_settings.PreviewRules ? "켜짐 · " : "꺼짐 · ") + file +
                "\n구현은 끝났지만 법규 검수를 거치지 않은 규칙을 함께 실행합니다. 확정 판정은 내지 않고 " +
                "참고 충족·참고 미달까지만 보여 줍니다. 검수된 운영 패키지는 바뀌지 않습니다.";
        }

        private void PreviewRules_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores the change that ShowPreviewRules makes itself.
            if (_previewLoading) return;
            // An indeterminate checkbox (null) counts as off.
            _settings.PreviewRules = PreviewRulesBox.IsChecked == true;
            // Persisted at once, apart from Save. ShowPreviewRules then redraws the status with
            // the new state.
            _settings.Save();
            ShowPreviewRules();
            StatusText.Text = _settings.PreviewRules
                ? "다음 법규 검토부터 검수 전 규칙을 미리보기로 함께 실행합니다."
                : "검수 전 규칙 미리보기를 껐습니다.";
        }

        private void LawParameters_Click(object sender, RoutedEventArgs e)
        {
            // A null hook means the host cannot add parameters from this window.
            if (AddLawParameters == null) { StatusText.Text = "현재 화면에서는 모델에 파라미터를 추가할 수 없습니다."; return; }
            var window = new LawParametersWindow { Owner = this };
            // A cancelled dialog leaves the model and the status text unchanged.
            if (window.ShowDialog() != true)
            {
                return;
            }

            // The hook does the work and returns a result message. Any exception it throws is
            // shown here instead.
            try { StatusText.Text = "법규 파라미터: " + AddLawParameters(window.SelectedGroups); }
            catch (Exception ex) { StatusText.Text = "법규 파라미터를 추가하지 못했습니다: " + ex.Message; }
        }

        /// <summary>실별 법규 입력(천장·채광·환기)의 저장 상태를 표시한다.</summary>
        private void UpdateRoomLegalStatus()
        {
            // With no stored configuration only a hint is shown. Otherwise it counts the rooms,
            // and the rooms where at least one of ceiling height, daylight or ventilation has a
            // value.
            var cfg = Context.RoomLegalInputs;
            RoomLegalStatus.Text = cfg == null
                ? "천장·채광·환기: 계산 가능한 값은 자동 표시됩니다. 필요한 값만 수정하세요."
                : $"저장 입력 {cfg.Rooms.Count}개 실 · 수치 수정 {cfg.Rooms.Count(r => r.CeilingHeight.HasValue || r.DaylightPercent.HasValue || r.VentilationPercent.HasValue)}개 실 (검사 시 현재 모델과 대조)";
        }

        private void RoomLegalInputs_Click(object sender, RoutedEventArgs e)
        {
            // The room inputs need a model extracted by the host delegate.
            if (_extractScopes == null) { StatusText.Text = "현재 모델을 추출할 수 없습니다."; return; }
            try
            {
                // Uses the phase selected now, which may differ from Context.PhaseName until Save
                // copies it.
                var model = _extractScopes(CbPhase.SelectedItem as string);
                // The dialog gets a clone carrying the building use typed so far. Context itself
                // only gets the use on Save.
                var seed = Context.Clone();
                seed.BuildingUse = string.IsNullOrWhiteSpace(CbUse.Text) ? null : CbUse.Text.Trim();
                // If the use field no longer equals its auto-filled value, the clone drops the
                // estimated and approximate markers for "use", so the dialog treats it as manual
                // input.
                if (_autoInputs.TryGetValue("use", out var previousUse) && InputValue("use") != previousUse) { seed.Estimated.Remove("use"); seed.Approximate.Remove("use"); }
                // The callback runs when a default openable percent is chosen. It takes effect at
                // once and stays even if the dialog is then cancelled.
                var window = new RoomLegalInputsWindow(model, Context.RoomLegalInputs, (percent) =>
                {
                    // 누른 즉시 보관한다 — 나중에 바꾸기로 빠져나가도 이 단추로 정한 값은 남는다.
                    var global = AddinSettings.Load();
                    // Keyed by the model path, or by an empty string when the path is null. It is
                    // written to a freshly loaded settings instance and saved.
                    global.SetOpeningPercent(model.Project.Path ?? "", percent);
                    global.Save();
                    // The in-memory _settings gets the same value, so later saves from this window
                    // agree with the stored one.
                    _settings.SetOpeningPercent(model.Project.Path ?? "", percent);
                    // Creates the configuration on first use so the default percent has somewhere
                    // to live.
                    Context.RoomLegalInputs ??= new RoomLegalInputConfiguration();
                    Context.RoomLegalInputs.DefaultOpenablePercent = percent;
                }, seed) { Owner = this };
                // On cancel only the callback's effects remain.
                if (window.ShowDialog() != true)
                {
                    return;
                }

                // Replaces the whole configuration with the dialog's result, then refreshes the
                // summary line.
                Context.RoomLegalInputs = window.Configuration;
                UpdateRoomLegalStatus();
                StatusText.Text = "3종 검사 입력을 반영했습니다. ‘저장’을 눌러 보관하세요.";
            }
            catch (Exception ex) { StatusText.Text = "3종 검사 입력을 열지 못했습니다: " + ex.Message; }
        }

        /// <summary>선택한 공정의 모델로 요소 치수 입력 창을 연다.</summary>
        private void DimensionInputs_Click(object sender, RoutedEventArgs e)
        {
            // Same extraction requirement as the room inputs.
            if (_extractScopes == null) { StatusText.Text = "현재 모델을 추출할 수 없습니다."; return; }
            try
            {
                // Passes the current inputs and history so the dialog edits them.
                var window = new DimensionInputsWindow(_extractScopes(CbPhase.SelectedItem as string), Context.DimensionInputs, Context.DimensionHistory) { Owner = this };
                if (window.ShowDialog() != true)
                {
                    return;
                }

                // Both inputs and history are replaced only when the dialog is confirmed.
                Context.DimensionInputs = window.Inputs;
                Context.DimensionHistory = window.History;
                StatusText.Text = "요소 치수 입력을 반영했습니다. 법규 설정을 저장하세요.";
            }
            catch (Exception ex) { StatusText.Text = "요소 치수를 열지 못했습니다: " + ex.Message; }
        }

        /// <summary>ROOM 범위를 적용한 모델로 검토 입력 창을 연다.</summary>
        private void ReviewInputs_Click(object sender, RoutedEventArgs e)
        {
            // The review inputs need an extracted model.
            if (_extractScopes == null) { StatusText.Text = "현재 화면에서는 검토 입력용 모델을 추출할 수 없습니다."; return; }
            try
            {
                var model = _extractScopes(CbPhase.SelectedItem as string);
                // When room scopes are set, they are applied to the extracted model before the
                // dialog reads it. With no scopes the model is used as extracted.
                Context.RoomScopes?.Apply(model);
                var window = new ReviewInputsWindow(model, Context.ReviewInputs) { Owner = this };
                if (window.ShowDialog() != true)
                {
                    return;
                }

                // Kept in Context and stored only when Save is pressed.
                Context.ReviewInputs = window.Configuration;
                StatusText.Text = "검토 입력을 반영했습니다. 법규 설정의 저장을 눌러 보관하세요.";
            }
            catch (Exception ex) { StatusText.Text = "검토 입력을 열지 못했습니다: " + ex.Message; }
        }

        private void RoomScopes_Click(object sender, RoutedEventArgs e)
        {
            // Room scopes are edited against a model for the selected phase.
            if (_extractScopes == null) { StatusText.Text = "현재 화면에서는 공간 범위를 추출할 수 없습니다."; return; }
            try
            {
                // Passes the current scopes as the starting configuration.
                var window = new RoomScopeWindow(_extractScopes(CbPhase.SelectedItem as string), Context.RoomScopes) { Owner = this };
                if (window.ShowDialog() != true)
                {
                    return;
                }

                // Phase_Changed sets this back to null, since scopes belong to one phase's model.
                Context.RoomScopes = window.Configuration;
                StatusText.Text = "ROOM 범위를 반영했습니다. 법규 설정의 저장을 눌러 보관하세요.";
            }
            catch (Exception ex) { StatusText.Text = "ROOM 범위 추출 실패: " + ex.Message; }
        }

        /// <summary>추정 설명을 한 줄 요약으로 줄이고, 원래 문구는 도구 설명으로 남긴다.</summary>
        private static void CompactEstimate(TextBlock note, string summary)
        {
            // The full text moves to the tooltip before it is overwritten, so this order matters.
            note.ToolTip = note.Text;
            // Line breaks become spaces so the summary stays on one line.
            note.Text = summary.Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>창 크기를 화면 작업 영역 안으로 제한한다.</summary>
        internal void ConstrainToWorkArea(Size available)
        {
            // Manual sizing is needed, or the Width and Height set below would be replaced by
            // content size.
            SizeToContent = SizeToContent.Manual;
            // Example: a 1920×1040 work area gives MaxWidth 1920, MaxHeight 1040, MinHeight 960,
            // Width 1200 and Height 960. A 300×300 area gives 360, 320, 320, 360 and 320, because
            // the maximums have floors.
            MaxWidth = Math.Max(360, available.Width);
            MaxHeight = Math.Max(320, available.Height);
            MinHeight = Math.Min(960, MaxHeight);
            Width = Math.Min(1200, MaxWidth);
            Height = Math.Min(960, MaxHeight);
        }

        /// <summary>
        /// The three delegates are optional. Each one missing turns off the features that use it.
        /// </summary>
        public SettingsWindow(string docTitle, ProjectContext ctx, ProjectEstimate est, AddinSettings settings,
            Func<string, ProjectEstimate> refreshEstimate = null, Func<string, string, CandidateScanResult> scanCandidates = null,
            Func<string, ExtractModel> extractScopes = null)
        {
            InitializeComponent();
            // Shows the login state, then follows later changes. The handler is removed on Closed
            // so the class-level event no longer holds this window.
            ShowAccount();
            LicenseManager.Changed += AccountChanged;
            Closed += (_, __) => LicenseManager.Changed -= AccountChanged;
            // Fits the window to the primary work area before any content is filled.
            ConstrainToWorkArea(SystemParameters.WorkArea.Size);
            // Expects the XAML to declare at least one merged dictionary at index 0.
            Theme.Apply(Resources.MergedDictionaries[0]);
            // Parents the window to the host process's main window. Any failure is ignored and the
            // window stays unowned.
            try { new WindowInteropHelper(this).Owner = Process.GetCurrentProcess().MainWindowHandle; } catch { }

            Context = ctx;
            _est = est;
            _settings = settings;
            _refreshEstimate = refreshEstimate;
            _scanCandidates = scanCandidates;
            _extractScopes = extractScopes;
            DocTitle.Text = docTitle;
            // The package must be loaded before FillProjectConditions, which takes the sido list from
            // _pkg.
            LoadPackage();
            FillProjectConditions();
            // 저장본에서 추정값으로 표시된 항목은 현재 입력값을 자동 입력값으로 기억한다.
            foreach (var k in EstimateKeys)
            {
                // For fields the saved context marks as estimated, the restored value counts as
                // the auto value. A later edit can then clear the marker as if the estimate had
                // been applied in this session.
                if (Context.Estimated.Contains(ContextKey(k))) _autoInputs[k] = InputValue(k);
            }
            // Fills the profile list from the package loaded above.
            FillReviewSettings();
            // Subscribed after FillProjectConditions sets the initial phase, so loading does not
            // trigger Phase_Changed and clear the saved flags and scopes.
            CbPhase.SelectionChanged += Phase_Changed;
            // Shows the room-legal input summary for the loaded context.
            UpdateRoomLegalStatus();
        }

        private void FillProjectConditions()
        {
            DpBase.SelectedDate = Context.BaseDate;
            // The phase list and initial phase come from the estimate, not from Context.PhaseName.
            CbPhase.ItemsSource = _est.Phases;
            CbPhase.SelectedItem = _est.ActivePhase;
            CbUse.ItemsSource = ProjectContext.BuildingUses;
            CbUse.Text = Context.BuildingUse ?? "";
            // The empty-code "(선택)" entry lets a null JurisdictionCode select something;
            // ReadProjectConditions turns the empty code back into null.
            var sidos = new List<JurisdictionInfo> { new JurisdictionInfo { Code = "", Name = "(선택)" } };
            // Only sido-level jurisdictions from the package are used. With none, or with no
            // package, the built-in list fills in.
            var pkgSido = (_pkg?.Jurisdictions ?? new List<JurisdictionInfo>()).Where(j => j.Level == "sido").ToList();
            if (pkgSido.Count > 0) sidos.AddRange(pkgSido);
            else sidos.AddRange(ProjectContext.DefaultSidos.Select(t => new JurisdictionInfo { Code = t.Item1, Name = t.Item2 }));
            CbSido.ItemsSource = sidos;
            CbSido.SelectedValue = Context.JurisdictionCode ?? "";
            TbSigungu.Text = Context.Sigungu ?? "";
            // An empty string stands for a null value, and TryInt turns it back into null.
            TbFloorsAbove.Text = Context.FloorsAbove?.ToString() ?? "";
            TbFloorsBelow.Text = Context.FloorsBelow?.ToString() ?? "";
            // Areas use the invariant culture with at most two decimals, e.g. 1234.567 →
            // "1234.57", matching what TryDouble parses.
            TbGrossArea.Text = Context.GrossArea?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
            TbSiteArea.Text = Context.SiteArea?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
            TbHouseholds.Text = Context.HouseholdCount?.ToString() ?? "";
            SetTri(Context.Fireproof, RbFireYes, RbFireNo, RbFireUnknown);
            SetTri(Context.Sprinkler, RbSpYes, RbSpNo, RbSpUnknown);
            // "(선택)" is a placeholder that ReadProjectConditions maps back to a null region.
            CbRegion.ItemsSource = new[] { "(선택)" }.Concat(ProjectContext.EnergyRegions).ToList();
            CbRegion.SelectedItem = Context.EnergyRegion ?? "(선택)";
            // Panels are cleared first so a repeat fill does not duplicate checkboxes.
            DomainPanel.Children.Clear();
            foreach (var d in ProjectContext.DomainList)
            {
                // Tag holds the domain code that ReadProjectConditions collects. The content is
                // only the display name.
                DomainPanel.Children.Add(new CheckBox { Content = d.Item2, Tag = d.Item1, IsChecked = Context.Domains.Contains(d.Item1), Style = (Style)FindResource("InputCheck") });
            }
            // 모델링 완료를 확인한 범주.
            CompletenessPanel.Children.Clear();
            // Tags are the category identifiers stored in CompleteCategories, which is compared
            // case-insensitively.
            foreach (var (key, name) in new[] { ("Rooms", "룸"), ("Doors", "문"), ("Stairs", "계단"), ("Railings", "난간"), ("Sprinklers", "스프링클러"), ("FireAlarmDevices", "감지기") })
            {
                CompletenessPanel.Children.Add(new CheckBox { Content = name, Tag = key, IsChecked = Context.CompleteCategories.Contains(key), Style = (Style)FindResource("InputCheck") });
            }
            // Estimate notes are filled last and are refilled alone when the phase changes.
            FillEstimates();
        }

        private void FillEstimates()
        {
            // A missing room count shows a "cannot confirm" text instead of a number.
            TbRoomCount.Text = _est.RoomCount?.ToString() ?? "확인 불가";
            // Three cases: an estimated use with its source, a withheld estimate with its reason,
            // or no estimate at all.
            EstUse.Text = _est.BuildingUse != null ? $"추정: {_est.BuildingUse} ({_est.BuildingUseSource})"
                : _est.BuildingUseSource != null ? "추정 보류: " + _est.BuildingUseSource : "추정 불가";
            // Addresses are shortened to 30 characters. An empty address and an address with no
            // detected sido each get their own hint.
            EstJur.Text = _est.JurisdictionCode != null ? $"추정: {_est.JurisdictionCode} (주소: {Trunc(_est.Address, 30)})"
                : string.IsNullOrEmpty(_est.Address) ? "프로젝트 정보에 주소가 없음: 지자체를 직접 선택" : "주소에서 시·도 미검출: " + Trunc(_est.Address, 30);
            EstFloors.Text = $"모델: 지상 {_est.FloorsAbove?.ToString() ?? "?"} / 지하 {_est.FloorsBelow?.ToString() ?? "?"} ({_est.FloorsSource ?? "산출 근거 없음"})";
            EstGross.Text = (_est.GrossArea != null ? $"모델: {_est.GrossArea:N2} ㎡" : "산출 보류") + " (" + _est.GrossAreaSource + ")";
            EstSite.Text = (_est.SiteArea != null ? $"모델: {_est.SiteArea:N2} ㎡" : "산출 보류") + " (" + _est.SiteAreaSource + ")";
            EstHouseholds.Text = (_est.HouseholdCount != null ? $"모델: {_est.HouseholdCount}세대" : "산출 보류") + " (" + _est.HouseholdSource + ")";
            EstFire.Text = (_est.Fireproof == null ? "판단 보류" : (_est.Fireproof == true ? "모델: 예" : "모델: 아니오")) + " (" + _est.FireproofSource + ")";
            EstSp.Text = (_est.Sprinkler == null ? "판단 보류" : (_est.Sprinkler == true ? "모델: 예" : "모델: 아니오")) + " (" + _est.SprinklerSource + ")";
            // Each note is reduced to its short form, and the detailed text moves to the tooltip
            // through CompactEstimate.
            CompactEstimate(EstUse, _est.BuildingUse != null ? "추정: " + _est.BuildingUse : "용도 직접 선택");
            CompactEstimate(EstJur, _est.JurisdictionCode != null ? "추정: " + _est.JurisdictionCode : "주소 확인 후 지자체 선택");
            CompactEstimate(EstFloors, $"지상 {_est.FloorsAbove?.ToString() ?? "?"} / 지하 {_est.FloorsBelow?.ToString() ?? "?"}층");
            // Keeps the text before the first " (", so "모델: 1,234.50 ㎡ (source)" becomes "모델:
            // 1,234.50 ㎡".
            foreach (var estimate in new[] { EstGross, EstSite, EstHouseholds, EstFire, EstSp }) CompactEstimate(estimate, estimate.Text.Split(new[] { " (" }, StringSplitOptions.None)[0]);
        }

        /// <summary>공정이 바뀌면 자동 입력값과 완료 확인을 비우고 추정값을 다시 읽는다.</summary>
        private void Phase_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Without a refresh delegate, a phase change clears nothing and keeps the old
            // estimate.
            if (_refreshEstimate == null) return;
            // Fields still holding their auto value are emptied. Fields the user edited keep their
            // value but lose the model markers.
            foreach (var key in EstimateKeys) ClearPreviousEstimate(key);
            // Completeness confirmations, room scopes and review inputs are reset, since they
            // refer to the previous phase's model.
            foreach (var completenessBox in CompletenessPanel.Children.OfType<CheckBox>()) completenessBox.IsChecked = false;
            Context.CompleteCategories.Clear();
            Context.RoomScopes = null;
            Context.ReviewInputs = null;
            // Re-reads the estimate for the new phase and redraws the notes. The inputs are not
            // refilled until estimates are applied again.
            _est = _refreshEstimate(CbPhase.SelectedItem as string);
            FillEstimates();
            StatusText.Text = "공정 변경: 모델값을 다시 적용해 주세요.";
        }

        /// <summary>
        /// Example: with n = 30, a 40-character address becomes its first 30 characters followed by
        /// "…". Null or empty input gives "".
        /// </summary>
        private static string Trunc(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > n ? s.Substring(0, n) + "…" : s;
        }

        /// <summary>
        /// Exactly one of the three buttons ends up checked: yes for true, no for false, unknown
        /// for null.
        /// </summary>
        private static void SetTri(bool? v, RadioButton yes, RadioButton no, RadioButton unk)
        {
            yes.IsChecked = v == true;
            no.IsChecked = v == false;
            unk.IsChecked = v == null;
        }

        /// <summary>
        /// Unknown checked, or nothing checked, reads as null.
        /// </summary>
        private static bool? GetTri(RadioButton yes, RadioButton no)
        {
            if (yes.IsChecked == true) return true;
            if (no.IsChecked == true) return false;
            return null;
        }

        /// <summary>'모델 값 일괄 적용'에서 비어 있는 칸만 채운다.</summary>
        private bool CanApplyEstimate(string k)
        {
            // "Apply all" fills only empty inputs, so values already typed are never overwritten.
            switch (k)
            {
                case "use": return string.IsNullOrWhiteSpace(CbUse.Text);
                case "jur": return string.IsNullOrWhiteSpace((CbSido.SelectedValue as string));
                // Floors count as empty only when both the above-ground and below-ground fields
                // are blank.
                case "floors": return string.IsNullOrWhiteSpace(TbFloorsAbove.Text) && string.IsNullOrWhiteSpace(TbFloorsBelow.Text);
                case "gross": return string.IsNullOrWhiteSpace(TbGrossArea.Text);
                case "site": return string.IsNullOrWhiteSpace(TbSiteArea.Text);
                case "households": return string.IsNullOrWhiteSpace(TbHouseholds.Text);
                case "fire": return GetTri(RbFireYes, RbFireNo) == null;
                case "sp": return GetTri(RbSpYes, RbSpNo) == null;
            }
            // Unknown keys are never applied.
            return false;
        }

        /// <summary>정확한 모델값은 즉시 입력하고, 근거가 있는 참고 추정값은 별도 표시한다.</summary>
        private void UseAllEstimates_Click(object sender, RoutedEventArgs e)
        {
            foreach (var key in EstimateKeys)
            {
                // ApplyEstimate sets nothing when the estimate lacks a value, so the field stays
                // empty.
                if (CanApplyEstimate(key)) ApplyEstimate(key);
            }
            // These counts include every field now marked, including ones marked before this click
            // or restored from the saved context.
            int applied = EstimateKeys.Count(k => Context.Estimated.Contains(ContextKey(k)));
            int approximate = EstimateKeys.Count(k => Context.Approximate.Contains(ContextKey(k)));
            // 이미 모델값으로 채워진 칸도 이 건수에 포함된다.
            StatusText.Text = $"{applied}항목 적용 · 참고 추정 {approximate}항목 · 기존 입력 유지";
            StatusText.ToolTip = "참고 추정값은 확정 법규 조건과 구분됩니다. 근거 없는 항목은 직접 입력해 주세요.";
        }

        /// <summary>
        /// Test hook. Applies all estimates and saves, and throws with the status text when
        /// validation fails.
        /// </summary>
        internal void ApplyModelValuesAndSaveForTest()
        {
            UseAllEstimates_Click(this, new RoutedEventArgs());
            Save_Click(this, new RoutedEventArgs());
            // Test hook: Saved stays false when ReadProjectConditions rejects input, and the status text
            // then holds the validation message.
            if (!Saved) throw new InvalidOperationException("Settings validation failed: " + StatusText.Text);
        }

        /// <summary>모델 면적 적용 → 수기 덮어쓰기 → 공정 변경 → 저장 시나리오.</summary>
        internal object VerifyPhaseAndManualForTest(string otherPhase)
        {
            // Applying estimates must mark the gross area as approximate. That needs the estimate
            // to contain a gross area listed in its Approximate set.
            UseAllEstimates_Click(this, new RoutedEventArgs());
            if (!Context.Approximate.Contains("gross_area")) throw new InvalidOperationException("Approximate model area expected");
            // A manual value replaces the auto one, so ReadProjectConditions must drop both
            // markers for gross_area.
            TbGrossArea.Text = "123.45";
            foreach (var completenessBox in CompletenessPanel.Children.OfType<CheckBox>()) completenessBox.IsChecked = true;
            if (!ReadProjectConditions(out var validationError)) throw new InvalidOperationException(validationError);
            if (Context.GrossArea != 123.45 || Context.Approximate.Contains("gross_area") || Context.Estimated.Contains("gross_area")) throw new InvalidOperationException("Manual input still marked as model estimate");
            if (Context.CompleteCategories.Count == 0) throw new InvalidOperationException("Completeness test setup failed");
            // Setting SelectedItem raises SelectionChanged, which runs Phase_Changed through the
            // handler subscribed in the constructor.
            CbPhase.SelectedItem = otherPhase;
            if (Context.CompleteCategories.Count != 0 || CompletenessPanel.Children.OfType<CheckBox>().Any(c => c.IsChecked == true)) throw new InvalidOperationException("Phase change retained completeness confirmation");
            // The manual value survives because it no longer equals the recorded auto value.
            if (TbGrossArea.Text != "123.45") throw new InvalidOperationException("Phase change erased manual value");
            Save_Click(this, new RoutedEventArgs());
            if (!Saved || Context.PhaseName != otherPhase) throw new InvalidOperationException("Phase test save failed");
            // Reports the saved area and phase. Stale is true when the area is no longer marked
            // estimated after the phase change.
            return new { Context.GrossArea, Context.PhaseName, Manual = true, Stale = !Context.Estimated.Contains("gross_area") };
        }

        /// <summary>개별 Revit 추정값을 해당 입력칸에 적용한다.</summary>
        private void UseEstimate_Click(object sender, RoutedEventArgs e)
        {
            // Each per-field button's Tag holds one of the EstimateKeys, e.g. "gross".
            ApplyEstimate((string)((Button)sender).Tag);
        }

        private void ApplyEstimate(string key)
        {
            // Clears the previous auto value first. If the new estimate has no value, the field is
            // left empty instead of keeping a stale model value.
            ClearPreviousEstimate(key);
            switch (key)
            {
                case "use":
                    // Each case writes the control and adds the context key only when the estimate
                    // has a value.
                    if (_est.BuildingUse != null) { CbUse.Text = _est.BuildingUse; Context.Estimated.Add("use"); }
                    break;
                case "jur":
                    if (_est.JurisdictionCode != null) { CbSido.SelectedValue = _est.JurisdictionCode; Context.Estimated.Add("jurisdiction"); }
                    break;
                case "floors":
                    // Either floor count is enough, and the missing one is written as an empty
                    // field.
                    if (_est.FloorsAbove != null || _est.FloorsBelow != null)
                    { TbFloorsAbove.Text = _est.FloorsAbove?.ToString() ?? ""; TbFloorsBelow.Text = _est.FloorsBelow?.ToString() ?? ""; Context.Estimated.Add("floors"); }
                    break;
                case "gross":
                    if (_est.GrossArea != null) { TbGrossArea.Text = _est.GrossArea.Value.ToString("0.##", CultureInfo.InvariantCulture); Context.Estimated.Add("gross_area"); }
                    break;
                case "site":
                    if (_est.SiteArea != null) { TbSiteArea.Text = _est.SiteArea.Value.ToString("0.##", CultureInfo.InvariantCulture); Context.Estimated.Add("site_area"); }
                    break;
                case "households":
                    if (_est.HouseholdCount != null) { TbHouseholds.Text = _est.HouseholdCount.ToString(); Context.Estimated.Add("households"); }
                    break;
                case "fire":
                    if (_est.Fireproof != null) { SetTri(_est.Fireproof, RbFireYes, RbFireNo, RbFireUnknown); Context.Estimated.Add("fireproof"); }
                    break;
                case "sp":
                    if (_est.Sprinkler != null) { SetTri(_est.Sprinkler, RbSpYes, RbSpNo, RbSpUnknown); Context.Estimated.Add("sprinkler"); }
                    break;
            }
            // True only when a case above just marked the key, since ClearPreviousEstimate removed
            // any earlier marker.
            if (Context.Estimated.Contains(ContextKey(key)))
            {
                _autoInputs[key] = InputValue(key);
                // The approximate marker mirrors the estimate's own Approximate set for this key.
                if (_est.Approximate.Contains(ContextKey(key))) Context.Approximate.Add(ContextKey(key)); else Context.Approximate.Remove(ContextKey(key));
            }
        }

        /// <summary>
        /// Maps estimate keys to context keys, e.g. "gross" → "gross_area". "use", "floors" and
        /// "households" stay unchanged.
        /// </summary>
        private static string ContextKey(string key) => key switch { "jur" => "jurisdiction", "gross" => "gross_area", "site" => "site_area", "fire" => "fireproof", "sp" => "sprinkler", _ => key };

        /// <summary>
        /// Reads one input as a comparable string. Floors join both fields ("5|2"), and tri-state
        /// inputs give "True", "False" or "" for unknown.
        /// </summary>
        private string InputValue(string key) => key switch
        {
            "use" => CbUse.Text,
            "jur" => (CbSido.SelectedValue as string) ?? "",
            "floors" => $"{TbFloorsAbove.Text}|{TbFloorsBelow.Text}",
            "gross" => TbGrossArea.Text,
            "site" => TbSiteArea.Text,
            "households" => TbHouseholds.Text,
            "fire" => GetTri(RbFireYes, RbFireNo)?.ToString() ?? "",
            "sp" => GetTri(RbSpYes, RbSpNo)?.ToString() ?? "",
            _ => ""
        };

        /// <summary>
        /// Does nothing for keys without a recorded auto value. Otherwise it empties the control
        /// only when the value is unchanged, and always drops the record and both markers.
        /// </summary>
        private void ClearPreviousEstimate(string key)
        {
            if (!_autoInputs.TryGetValue(key, out var auto)) return;
            if (InputValue(key) == auto) switch (key)
            {
                case "use": CbUse.Text = ""; break;
                case "jur": CbSido.SelectedValue = ""; break;
                case "floors": TbFloorsAbove.Text = ""; TbFloorsBelow.Text = ""; break;
                case "gross": TbGrossArea.Text = ""; break;
                case "site": TbSiteArea.Text = ""; break;
                case "households": TbHouseholds.Text = ""; break;
                case "fire": SetTri(null, RbFireYes, RbFireNo, RbFireUnknown); break;
                case "sp": SetTri(null, RbSpYes, RbSpNo, RbSpUnknown); break;
            }
            _autoInputs.Remove(key);
            Context.Estimated.Remove(ContextKey(key));
            Context.Approximate.Remove(ContextKey(key));
        }

        /// <summary>
        /// Copies every input into Context. It returns false with a message at the first invalid
        /// number, and fields before it are already written by then.
        /// </summary>
        private bool ReadProjectConditions(out string error)
        {
            error = "";
            // Auto-filled values the user has since changed stop counting as model values.
            foreach (var auto in _autoInputs)
            {
                if (InputValue(auto.Key) != auto.Value) { Context.Estimated.Remove(ContextKey(auto.Key)); Context.Approximate.Remove(ContextKey(auto.Key)); }
            }
            // With no date picked, today's date is used.
            Context.BaseDate = DpBase.SelectedDate ?? DateTime.Today;
            Context.PhaseName = CbPhase.SelectedItem as string;
            Context.BuildingUse = string.IsNullOrWhiteSpace(CbUse.Text) ? null : CbUse.Text.Trim();
            // The empty-code "(선택)" entry becomes null.
            Context.JurisdictionCode = string.IsNullOrEmpty(CbSido.SelectedValue as string) ? null : (string)CbSido.SelectedValue;
            Context.Sigungu = string.IsNullOrWhiteSpace(TbSigungu.Text) ? null : TbSigungu.Text.Trim();
            // Numeric fields are parsed in order: floors above, floors below, gross area, site
            // area, households.
            if (!TryInt(TbFloorsAbove.Text, out int? fa, out error, "지상 층수")) return false;
            Context.FloorsAbove = fa;
            if (!TryInt(TbFloorsBelow.Text, out int? fb, out error, "지하 층수")) return false;
            Context.FloorsBelow = fb;
            if (!TryDouble(TbGrossArea.Text, out double? ga, out error, "연면적")) return false;
            Context.GrossArea = ga;
            if (!TryDouble(TbSiteArea.Text, out double? sa, out error, "대지면적")) return false;
            Context.SiteArea = sa;
            if (!TryInt(TbHouseholds.Text, out int? hh, out error, "세대수")) return false;
            Context.HouseholdCount = hh;
            Context.Fireproof = GetTri(RbFireYes, RbFireNo);
            Context.Sprinkler = GetTri(RbSpYes, RbSpNo);
            // The placeholder and a null selection both map to null.
            Context.EnergyRegion = CbRegion.SelectedItem as string is string er && er != "(선택)" ? er : null;
            Context.Domains = DomainPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
            // Collects the checked category tags into a case-insensitive set.
            Context.CompleteCategories = CompletenessPanel.Children.OfType<CheckBox>()
                .Where(c => c.IsChecked == true).Select(c => (string)c.Tag)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The default entry's display text is stored as the profile name too.
            // FillReviewSettings finds it again by that name.
            Context.ProfileName = CbProfile.SelectedItem as string;
            return true;
        }

        /// <summary>
        /// A blank input is valid and gives null. Commas are removed first ("1,200" → 1200), and
        /// negative or non-integer input fails with a message naming the field.
        /// </summary>
        private static bool TryInt(string s, out int? v, out string err, string name)
        {
            err = "";
            v = null;
            if (string.IsNullOrWhiteSpace(s)) return true;
            if (int.TryParse(s.Trim().Replace(",", ""), out var n) && n >= 0) { v = n; return true; }
            err = name + ": 0 이상의 정수를 입력해 주세요.";
            return false;
        }

        /// <summary>
        /// Parses with the invariant culture after removing commas ("1,234.5" → 1234.5). NaN,
        /// infinity and negatives are rejected.
        /// </summary>
        private static bool TryDouble(string s, out double? v, out string err, string name)
        {
            err = "";
            v = null;
            if (string.IsNullOrWhiteSpace(s)) return true;
            if (double.TryParse(s.Trim().Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && !double.IsNaN(d) && !double.IsInfinity(d) && d >= 0) { v = d; return true; }
            err = name + ": 0 이상의 유한한 숫자를 입력해 주세요.";
            return false;
        }

        // ── 검토 설정 ──

        private void LoadPackage()
        {
            // Refreshes the preview-rules status each time the package is reloaded.
            ShowPreviewRules();
            _pkgPath = _settings.ResolvePackagePath();
            // Reset before loading, so a missing path or a failed load leaves no package.
            _pkg = null;
            if (_pkgPath == null)
            {
                PkgSummary.Text = "규칙 패키지가 없습니다.";
                PkgDetail.Text = "폴더: " + RulePackageLocator.PackagesFolder + "\n사내 도구(BIMChecker.Tools)로 만든 rules_package_*.db 를 넣거나 '파일 선택…'으로 지정해 주세요.";
                return;
            }
            try
            {
                // The trust file lives in the root folder. Any load error drops to the catch below
                // and _pkg stays null.
                _pkg = PackageSignature.LoadWithTrust(_pkgPath, System.IO.Path.Combine(RulePackageLocator.RootFolder, "package-trust.json"));
                // Rules in effect today, counted below by level A to D.
                var rules = _pkg.RulesAt(DateTime.Today, true).ToList();
                PkgSummary.Text = $"{Path.GetFileName(_pkgPath)}   (빌드 {_pkg.BuiltAt:yyyy-MM-dd HH:mm} · 체크섬 ✔)\n{_pkg.Summary()}";
                PkgDetail.Text =
                    $"경로        {_pkgPath}\n기준일 정책 {_pkg.BaseDatePolicy}{(_pkg.BaseDate.HasValue ? " " + _pkg.BaseDate.Value.ToString("yyyy-MM-dd") : "")}\n" +
                    $"오늘 유효   verified {rules.Count}건 (A {rules.Count(r => r.Level == "A")} · B {rules.Count(r => r.Level == "B")} · C {rules.Count(r => r.Level == "C")} · D {rules.Count(r => r.Level == "D")})\n" +
                    $"측정항목    {_pkg.Measures.Count} (verified {_pkg.Measures.Count(m => m.Status == "verified")})\n" +
                    $"프로필      {(_pkg.Profiles.Count == 0 ? "없음 → '일반' 사용" : string.Join(", ", _pkg.Profiles.Select(p => $"{p.Name} v{p.Version}")))}\n" +
                    $"지자체      {_pkg.Jurisdictions.Count} · 법령 {_pkg.Laws.Count}\n" +
                    (string.IsNullOrEmpty(_pkg.Note) ? "" : $"메모        {_pkg.Note}\n") +
                    (_settings.PackagePath != null ? "\n(설정에서 지정한 파일입니다. '최신 파일 사용'을 누르면 폴더의 최신 파일로 돌아갑니다)" : "\n(폴더의 최신 파일입니다)");
                // Checks the package against Context as it stands now, before Save, and lists the
                // blocking errors when it cannot run.
                var reviewReport = ReviewedPackage.Inspect(_pkgPath, System.IO.Path.Combine(RulePackageLocator.RootFolder, "package-trust.json"), Context);
                PkgDetail.Text += "\n\n실제 법규 검사: " + (reviewReport.CanRun ? "패키지 조건 충족" : "차단 · " + string.Join(" / ", reviewReport.Errors)) + "\n적용·검사는 리본의 ‘검수 패키지’에서 실행해 주세요.";
            }
            catch (Exception ex)
            {
                // Shows the failing file name and the exception message in place of the package
                // details.
                PkgSummary.Text = "패키지를 읽지 못했습니다: " + Path.GetFileName(_pkgPath);
                PkgDetail.Text = ex.Message;
            }
        }

        private void ModelInfo_Click(object sender, RoutedEventArgs e)
        {
            // Height and extents are formatted by FormatMeters, which shows "산출 불가" for a missing
            // value.
            var stats = new List<string>
            {
                "모델 형상 높이 " + FormatMeters(_est.BuildingHeight),
                $"층수          지상 {_est.FloorsAbove?.ToString() ?? "-"} / 지하 {_est.FloorsBelow?.ToString() ?? "-"}",
                "건물 너비     가로(X) " + FormatMeters(_est.ExtentX) + "  x  세로(Y) " + FormatMeters(_est.ExtentY),
            };
            var notes = new List<string>();
            if (_est.BuildingHeightSource != null) notes.Add("높이: " + _est.BuildingHeightSource);
            // With no outline elements, a note says that no width could be measured.
            notes.Add(_est.ExtentElementCount > 0
                ? $"너비: 벽·바닥·지붕·기둥·보·계단 {_est.ExtentElementCount:N0}개의 경계 상자 (프로젝트 축 기준, 링크 포함)"
                : "너비: 벽·바닥·지붕 등 외곽을 잡을 요소가 없습니다");
            if (_est.LevelLines.Count > 0)
            {
                notes.Add("");
                notes.Add("레벨 (표고)");
                // Level lines are indented, with tabs widened to three spaces.
                notes.AddRange(_est.LevelLines.Select(l => "  " + l.Replace("\t", "   ")));
            }
            MessageWindow.Show("도면 정보", string.Join("\n", stats), string.Join("\n", notes), "S");
        }

        /// <summary>
        /// Example: 12.345 → "12.35 m". Null gives the "cannot calculate" text.
        /// </summary>
        internal static string FormatMeters(double? v) => v == null ? "산출 불가" : $"{v.Value:0.00} m";

        private void PkgBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The filter shows only rules_package_* files with .db or .sqlite extensions.
            var dlg = new OpenFileDialog { Title = "규칙 패키지 선택", Filter = "SQLite 검수 패키지|rules_package_*.db;rules_package_*.sqlite", InitialDirectory = RulePackageLocator.PackagesFolder };
            if (dlg.ShowDialog(this) != true) return;
            // The chosen path is saved at once, then the package and profile list are reloaded.
            _settings.PackagePath = dlg.FileName;
            _settings.Save();
            LoadPackage();
            FillReviewSettings();
            StatusText.Text = "패키지 지정: " + Path.GetFileName(dlg.FileName);
        }

        private void PkgLatest_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the explicit path makes LoadPackage use the newest file in the packages
            // folder, as its detail text states.
            _settings.PackagePath = null;
            _settings.Save();
            LoadPackage();
            FillReviewSettings();
            StatusText.Text = "폴더의 최신 패키지를 사용합니다";
        }

        private void PkgFolder_Click(object sender, RoutedEventArgs e)
        {
            // Creates the folder first so the file browser can open it. The path is quoted to
            // allow spaces.
            Directory.CreateDirectory(RulePackageLocator.PackagesFolder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + RulePackageLocator.PackagesFolder + "\"") { UseShellExecute = true });
        }

        private void PkgReload_Click(object sender, RoutedEventArgs e)
        {
            // Re-reads the same resolved path and refreshes the profile list.
            LoadPackage();
            FillReviewSettings();
            StatusText.Text = "다시 읽었습니다";
        }

        private void FillReviewSettings()
        {
            // Mapping editing needs a loaded package.
            EditProfileButton.IsEnabled = _pkg != null;
            EditProfileButton.ToolTip = _pkg == null ? "규칙 패키지를 먼저 선택해 주세요." : "파라미터 연결 편집 후 새 패키지로 저장";
            // The first entry is the built-in default that uses no parameter mapping.
            var names = new List<string> { "일반 (시스템값·형상만)" };
            if (_pkg != null) names.AddRange(_pkg.Profiles.Select(p => p.Name));
            CbProfile.ItemsSource = names;
            // Falls back to the default entry when the saved profile is not in the current
            // package.
            CbProfile.SelectedItem = names.Contains(Context.ProfileName ?? "") ? Context.ProfileName : names[0];
            // Removing before adding keeps a single subscription however often FillReviewSettings
            // runs.
            CbProfile.SelectionChanged -= Profile_Changed;
            CbProfile.SelectionChanged += Profile_Changed;
            // Called directly so the info text matches the initial selection. The arguments are
            // not used.
            Profile_Changed(null, null);
        }

        private void Profile_Changed(object sender, SelectionChangedEventArgs e)
        {
            var name = CbProfile.SelectedItem as string;
            // The default entry, or any name not found in the package, gives no profile.
            var p = _pkg?.Profiles.FirstOrDefault(x => x.Name == name);
            ProfileInfo.Text = p == null
                ? "매핑 없이 Revit 시스템값(면적·층수·높이·계단 치수·문 폭 등)과 형상 계산만 사용합니다. 성능·재료 속성 규칙은 NoData 로 표시됩니다."
                : $"{p.Name} v{p.Version} · 매핑 {p.Maps.Count}건" +
                  (string.IsNullOrEmpty(p.TemplateFile) ? "" : $" · 템플릿 {p.TemplateFile}") +
                  (string.IsNullOrEmpty(p.Description) ? "" : $"\n{p.Description}");
        }

        private void EditProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_pkg == null) return;
            var selected = _pkg.Profiles.FirstOrDefault(p => p.Name == CbProfile.SelectedItem as string);
            // The adapter reads the selected phase each time the editor scans, not when the editor
            // opens.
            Func<string, CandidateScanResult> scanCandidates = _scanCandidates == null
                ? null
                : category => _scanCandidates(category, CbPhase.SelectedItem as string);
            var window = new MappingEditorWindow(_pkg, selected, scanCandidates) { Owner = this };
            window.ShowDialog();
            // A null SavedPath means the editor closed without writing a new package, so nothing
            // changes.
            if (window.SavedPath == null) return;
            _settings.PackagePath = window.SavedPath;
            _settings.Save();
            // Set before reloading, so FillReviewSettings selects the newly saved profile.
            Context.ProfileName = window.SavedProfileName;
            LoadPackage();
            FillReviewSettings();
            StatusText.Text = "새 매핑 패키지 선택 완료. 저장 버튼으로 문서에 프로필 선택을 반영해 주세요.";
        }

        // ── 공통 ──

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // On a validation error the window stays open on tab 0 with the message shown, and
            // Saved stays false.
            if (!ReadProjectConditions(out var err))
            {
                StatusText.Text = err;
                Tabs.SelectedIndex = 0;
                return;
            }
            // Saved tells the caller to keep Context. It is set only on this path.
            Saved = true;
            Close();
        }

        /// <summary>
        /// Closing any other way leaves Saved false.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void ShowAccount()
        {
            var account = LicenseManager.Current;
            // With no account, the last notice is shown, or a default login-required message when
            // there is none.
            AccountStatus.Text = account is null ? LicenseManager.LastNotice ?? "로그인 필요 (법규 검토를 실행하려면 로그인해야 합니다)" : $"로그인됨 · {account.Describe()}";
            AccountStatus.ToolTip = AccountStatus.Text;
            AccountButton.Content = account is null ? "로그인" : "로그아웃";
        }

        /// <summary>
        /// BeginInvoke queues ShowAccount on the window's dispatcher, so the update runs on the UI
        /// thread whichever thread raised Changed.
        /// </summary>
        private void AccountChanged() => Dispatcher.BeginInvoke(new Action(ShowAccount));

        /// <summary>
        /// Logs out when signed in, with the button disabled until logout finishes. Otherwise it
        /// opens the login dialog. Errors are logged and shown, and the account line is redrawn
        /// either way.
        /// </summary>
        private async void Account_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (LicenseManager.Current is not null) { AccountButton.IsEnabled = false; try { await LicenseManager.LogoutAsync(); } finally { AccountButton.IsEnabled = true; } }
                else new LoginWindow(LicenseManager.LastNotice) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { Log.Error("Account", ex); MessageWindow.Show("계정", "계정 작업을 완료하지 못했습니다.", ex.Message, "C"); }
            ShowAccount();
        }

        private void Border_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a left-button press starts a window drag.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        }
    }
}
