/*
 * Shows one check run in a dockable Revit pane and lets the user filter, group, inspect and export
 * its results. Load stores the run, the rule package, the document title and an optional archive
 * path, fills the header, subtext and four filter chips, then calls Rebuild. Rebuild filters
 * results by the checked chips and the search text, groups them by the combo box choice, and fills
 * the tree with group nodes, rule nodes and per-result nodes. Selecting a node sets _selected and
 * writes the raw and readable detail text; the model-selection, report, Excel, print, compare,
 * diagnostic and manual-review handlers then read _selected, _run and _archivePath.
 * MarkDocumentChanged and MarkExecutionFailed flag the shown snapshot as stale, and only the next
 * Load clears that flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using BIMChecker.Core.Reports;
using BIMChecker.Core.Results;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;
using System.Windows.Media;

namespace BIMChecker.Revit.UI
{
    public partial class ResultsPane : UserControl, IDockablePaneProvider
    {
        /// <summary>
        /// Fixed id under which this pane is registered and looked up in Revit; a different value
        /// would make Revit treat it as a separate pane.
        /// </summary>
        public static readonly DockablePaneId PaneId =
            new DockablePaneId(new Guid("2f6c8a1d-4b7e-4c3a-9d5f-8e1b0c2a7d64"));
        /// <summary>
        /// Set by the constructor, so it refers to the most recently created pane; creating another
        /// pane replaces the reference.
        /// </summary>
        public static ResultsPane Instance { get; private set; }

        /// <summary>
        /// Run currently displayed; null until Load, and Rebuild, Compare, Readiness and selection
        /// return early while it is null.
        /// </summary>
        private CheckRun _run;
        /// <summary>
        /// Rule package used to look up rule definitions by id for titles, thresholds and search;
        /// Rebuild shows nothing without it.
        /// </summary>
        private RulePackage _pkg;
        /// <summary>
        /// Saved archive of the displayed run; when null, Load disables the Excel button and the
        /// report, print, diagnostic, compare and manual-review handlers return without doing
        /// anything.
        /// </summary>
        private string _archivePath;
        /// <summary>
        /// Node last reported by Tree_SelectedItemChanged; Load clears it, and SelectResult and
        /// ManualReview_Click read its Result.
        /// </summary>
        private ResultNode _selected;
        /// <summary>
        /// True once the displayed results may no longer match the model or the latest run failed;
        /// only Load sets it back to false, and ManualReview_Click refuses to open while it is
        /// true.
        /// </summary>
        internal bool IsSnapshotStale { get; private set; }
        /// <summary>
        /// Keeps the previous results in the tree but rewrites the header: with no run loaded only
        /// the failure text appears, otherwise the failure text is followed by the previous
        /// document title. SubText is replaced, so the run summary lines are dropped.
        /// </summary>
        internal void MarkExecutionFailed()
        {
            IsSnapshotStale = true;
            HeaderText.Text = _run == null
                ? "검토 실행 실패"
                : "검토 실행 실패 · 이전 결과 - " + _docTitle;
            SubText.Text = "이번 검토는 완료되지 않았습니다. 설정과 오류 안내를 확인한 뒤 다시 검토해 주세요.";
        }
        /// <summary>
        /// Calls MarkExecutionFailed and checks that the flag is set and both texts hold the
        /// expected fragments; the pane is left in the stale state afterwards.
        /// </summary>
        internal bool VerifyExecutionFailureForTest()
        {
            MarkExecutionFailed();
            return IsSnapshotStale && HeaderText.Text.Contains("이전 결과") &&
                SubText.Text.Contains("완료되지 않았습니다");
        }
        /// <summary>
        /// Ignored when nothing is loaded, when the change is for another document id, or when the
        /// snapshot is already stale, so the note is appended to SubText at most once per Load.
        /// </summary>
        public void MarkDocumentChanged(string documentId)
        {
            if (_run == null || _run.DocumentId != documentId || IsSnapshotStale) return;
            IsSnapshotStale = true;
            HeaderText.Text = "검토 결과 - " + _docTitle + " · 재검토 필요";
            // Appends rather than replaces, keeping the run summary lines visible above the stale
            // note.
            SubText.Text += "\n검토 이후 모델이 변경됐습니다. 이전 스냅샷 결과입니다.";
        }
        /// <summary>
        /// Document title from the last Load; reused by the stale headers and by the readiness
        /// dialog.
        /// </summary>
        private string _docTitle = "";

        /// <summary>
        /// Requires the XAML resources to declare at least one merged dictionary, since the theme
        /// is applied to index 0 and an empty collection would throw here.
        /// </summary>
        public ResultsPane()
        {
            InitializeComponent();
            Theme.Apply(Resources.MergedDictionaries[0]);
            Instance = this;
        }

        /// <summary>
        /// Revit calls this through IDockablePaneProvider to get the element to host and its
        /// starting layout: docked on the right, at least 380 wide.
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Right,
                MinimumWidth = 380
            };
        }

        /// <summary>
        /// Replaces everything shown: the stale flag is cleared, selection is dropped, and
        /// select/show stay disabled until a node with element ids is chosen; Excel is enabled only
        /// when an archive path is given.
        /// </summary>
        public void Load(CheckRun run, RulePackage pkg, string docTitle, string archivePath = null)
        {
            _run = run; _pkg = pkg; _docTitle = docTitle; _archivePath = archivePath;
            IsSnapshotStale = false;
            _selected = null;
            BtnSelect.IsEnabled = BtnShow.IsEnabled = false;
            BtnExcel.IsEnabled = archivePath != null;

            var c = run.Counts;
            // Returns 0 for statuses missing from Counts, so the chip labels never fail on a
            // status that produced no results.
            int Get(DisplayStatus s) { return c.TryGetValue(s, out int v) ? v : 0; }
            HeaderText.Text = "검토 결과 - " + docTitle;
            // Duration is FinishedAt minus StartedAt with one decimal; a run of 12.34 seconds
            // shows 12.3.
            SubText.Text = $"{run.StartedAt:yyyy-MM-dd HH:mm} · 기준일 {run.BaseDate:yyyy-MM-dd} · 규칙 {run.ActiveRules}종 · 결과 {run.Results.Count}건 · {(run.FinishedAt - run.StartedAt).TotalSeconds:0.0}초";
            // Counts distinct rule ids among preview results, so ten preview results from two
            // rules report 2.
            int previewRules = run.Results.Where(r => r.Preview).Select(r => r.RuleId).Distinct().Count();
            if (previewRules > 0)
                SubText.Text += $"\n미리보기 규칙 {previewRules}종 포함 (확정 판정 아님)";
            ChipFail.Content = $"부적합 {Get(DisplayStatus.Fail)}";
            ChipWarn.Content = $"주의 {Get(DisplayStatus.Warning)}";
            // Warning results carrying a provisional pass or fail are counted apart so the tooltip
            // can show the remainder as other checks; with 7 warnings, 3 provisional passes and 1
            // provisional fail, the remainder is 3.
            int observationOnly = run.Results.Count(r => r.Status == DisplayStatus.Warning &&
                r.ProvisionalVerdict == Verdict.Pass);
            int observationOnlyFail = run.Results.Count(r => r.Status == DisplayStatus.Warning &&
                r.ProvisionalVerdict == Verdict.Fail);
            if (observationOnly + observationOnlyFail > 0)
                SubText.Text += $"\n참고 충족 {observationOnly} · 참고 미달 {observationOnlyFail} (확정 판정 아님)";
            ChipWarn.ToolTip = $"참고 충족 {observationOnly} · 참고 미달 {observationOnlyFail} · " +
                                $"기타 확인 {Get(DisplayStatus.Warning) - observationOnly - observationOnlyFail}\n" +
                                "참고 결과는 확정 적합·부적합 판정이 아닙니다. 클릭하여 표시/숨기기";
            ChipPass.Content = $"적합 {Get(DisplayStatus.Pass)}";
            // The review chip total sums the four statuses that Visible ties to ChipReview, so the
            // label matches what that chip hides or shows.
            ChipReview.Content = $"검토 필요 {Get(DisplayStatus.NoData) + Get(DisplayStatus.Manual) + Get(DisplayStatus.NotApplicable) + Get(DisplayStatus.Error)}";
            // The breakdown covers NoData results plus any result with either reason code,
            // whatever its status, grouped by ReviewLabel through Summarize; an empty string
            // collapses the text block.
            string reviewBreakdown = Summarize(run.Results.Where(r => r.Status == DisplayStatus.NoData ||
                r.ReasonCodes.Contains("RoomExclusionEstimated") ||
                r.ReasonCodes.Contains("ApplicabilityUnknown")));
            ReviewBreakdown.Text = reviewBreakdown;
            ReviewBreakdown.Visibility = reviewBreakdown.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            ChipReview.ToolTip = $"{reviewBreakdown}\n" +
                                 $"수동 {Get(DisplayStatus.Manual)} · 제외 {Get(DisplayStatus.NotApplicable)} · 오류 {Get(DisplayStatus.Error)}\n" +
                                 "클릭하여 검토 필요 결과를 함께 표시/숨기기";
            Rebuild();
        }

        /// <summary>
        /// Maps each status to the chip that controls it; a status not listed here has no chip and
        /// is always shown.
        /// </summary>
        bool Visible(DisplayStatus s)
        {
            switch (s)
            {
                case DisplayStatus.Fail: return ChipFail.IsChecked == true;
                case DisplayStatus.Warning: return ChipWarn.IsChecked == true;
                case DisplayStatus.Pass: return ChipPass.IsChecked == true;
                case DisplayStatus.NoData:
                case DisplayStatus.Manual:
                case DisplayStatus.NotApplicable:
                case DisplayStatus.Error: return ChipReview.IsChecked == true;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the whole tree from _run each time; the ItemsSource is replaced, so the tree's
        /// previous nodes and expansion state are discarded.
        /// </summary>
        void Rebuild()
        {
            // Tree and TbSearch are null until InitializeComponent has assigned them, so a handler
            // that fires earlier does nothing here.
            if (Tree == null || TbSearch == null) return;
            Tree.ItemsSource = null;
            // Clearing the ItemsSource before this check leaves the tree empty when no run or
            // package is loaded.
            if (_run == null || _pkg == null) return;
            string q = (TbSearch.Text ?? "").Trim();
            // Holds one definition per rule id, keeping the highest Version among rules valid at
            // the run's base date, preview rules included; search, titles and details use this
            // definition even when a result recorded an older RuleVersion.
            var rules = _pkg.RulesAt(_run.BaseDate, preview: true).GroupBy(r => r.RuleId).ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.Version).First());
            IEnumerable<CheckResult> list = _run.Results.Where(r => Visible(r.Status));
            // A result matches when its rule's id, title, description or law reference contains
            // the text, ignoring case, or when its room name or review label does; a result whose
            // rule is absent from the map can still match through room name or label.
            if (q.Length > 0)
                list = list.Where(r => rules.TryGetValue(r.RuleId, out var rd)
                                       && (rd.RuleId.Contains(q, StringComparison.OrdinalIgnoreCase)
                                           || (rd.Title ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                                           || (rd.Description ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                                           || (rd.LawReference ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                                       || (r.RoomName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                                       || ReviewLabel(r).Contains(q, StringComparison.OrdinalIgnoreCase));
            List<CheckResult> filtered = list.ToList();

            Func<CheckResult, string> key;
            // Index 0 or any unknown index groups by rule domain and subcategory, 1 by level, 2 by
            // review label or reason, 3 by room. In room mode, results without a room share one
            // bucket, and the others are keyed by SubjectKey or by level/room, so rooms with the
            // same name on different levels stay apart.
            switch (CbGroup.SelectedIndex)
            {
                case 3: key = r => string.IsNullOrWhiteSpace(r.RoomName) ? "(Room 미지정)" : r.SubjectKey ?? r.LevelName + "/" + r.RoomName; break;
                case 1: key = r => r.LevelName ?? "(층 없음)"; break;
                // Review-related results group under their ReviewLabel; others group under the
                // first reason code cut at its first parenthesis, so a code like
                // ApplicabilityUnknown(gross_area:...) groups as ApplicabilityUnknown, and results
                // with no codes group by status name.
                case 2: key = r => r.Status == DisplayStatus.NoData ||
                           r.ReasonCodes.Contains("RoomExclusionEstimated") ||
                           r.ReasonCodes.Contains("ApplicabilityUnknown")
                            ? ReviewLabel(r)
                            : r.ReasonCodes.FirstOrDefault()?.Split('(')[0] ?? r.Status.ToString(); break;
                // Unknown domains keep their raw key through GetValueOrDefault, and TrimEnd strips
                // the trailing separator when the subcategory is empty, leaving only the domain
                // name; results whose rule is not in the map go under the fallback label.
                default: key = r => rules.TryGetValue(r.RuleId, out var rd) ? (DomainNames.GetValueOrDefault(rd.Domain, rd.Domain) + " · " + rd.Subcategory).TrimEnd(' ', '·') : "기타"; break;
            }
            var roots = new ObservableCollection<ResultNode>();
            // In room mode groups sort by the room name of their first result and then by key, so
            // same-named rooms on different levels sit next to each other; other modes sort by
            // key.
            var groups = filtered.GroupBy(key).OrderBy(g => CbGroup.SelectedIndex == 3 ? g.First().RoomName ?? "(Room 미지정)" : g.Key)
                                 .ThenBy(g => g.Key);
            foreach (var g in groups)
            {
                // Group nodes carry no Rule or Result, so selecting one shows only the prompt in
                // the details; in room mode the tooltip starts with the level name.
                var root = new ResultNode
                {
                    Title = CbGroup.SelectedIndex == 3 ? g.First().RoomName ?? "(Room 미지정)" : g.Key,
                    Tip = (CbGroup.SelectedIndex == 3 ? g.First().LevelName + "\n" : "") + Summarize(g),
                    Icon = "▪", Brush = (Brush)FindResource("SecondaryGray"), IsExpanded = true
                };
                // Rule nodes inside a group sort by the DisplayStatus value of each rule's worst
                // result, then by rule id.
                var byRule = g.GroupBy(r => r.RuleId)
                              .OrderBy(x => Worst(x))
                              .ThenBy(x => x.Key);
                foreach (var rg in byRule)
                {
                    rules.TryGetValue(rg.Key, out var rd);
                    var worst = Worst(rg);
                    // A rule with a single result holds that result directly, so it can be
                    // selected and zoomed to; with several results, Result stays null and the
                    // results become children. The node opens expanded only when its worst status
                    // is Fail.
                    var box = new ResultNode
                    {
                        Title = ShortRuleTitle(rd, rg.Key), Icon = IconOf(worst), Brush = BrushOf(worst), Rule = rd,
                        Tip = $"{rg.Key} {rd?.Title}\n{ThresholdText(rd)} · {Summarize(rg)}\n{rd?.Description}",
                        IsExpanded = worst == DisplayStatus.Fail,
                        Result = rg.Count() == 1 ? rg.First() : null
                    };
                    if (rg.Count() > 1)
                    {
                        // Children sort worst first by Rank; each is titled by room name, else by
                        // its first element id, else by a generic label.
                        foreach (var r in rg.OrderBy(x => Rank(x.Status)))
                            box.Children.Add(new ResultNode
                            {
                                Title = r.RoomName ?? (r.ElementIds.Count > 0 ? $"요소 {r.ElementIds[0]}" : "검토 항목"),
                                Tip = r.Message, Icon = IconOf(r.Status), Brush = BrushOf(r.Status), Result = r, Rule = rd
                            });
                    }
                    root.Children.Add(box);
                }
                roots.Add(root);
            }
            Tree.ItemsSource = roots;
        }

        /// <summary>
        /// Depth-first, parent before its children; walks the whole tree built by Rebuild so every
        /// result-bearing node can be counted.
        /// </summary>
        private static IEnumerable<ResultNode> Flatten(IEnumerable<ResultNode> nodes)
        {
            foreach (var node in nodes)
            {
                yield return node;
                foreach (var child in Flatten(node.Children))
                    yield return child;
            }
        }

        /// <summary>
        /// Three measure ids get fixed short titles; any other rule uses its title, and the
        /// fallback is used when the rule is null or its title is blank.
        /// </summary>
        private static string ShortRuleTitle(RuleDefinition rule, string fallback)
            => rule?.MeasureId == "room.legal_ceiling_height" ? "천장 높이"
             : rule?.MeasureId == "room.legal_daylight_ratio" ? "채광 면적"
             : rule?.MeasureId == "room.legal_ventilation_ratio" ? "환기 개방면적"
             : string.IsNullOrWhiteSpace(rule?.Title) ? fallback : rule.Title;

        /// <summary>
        /// Smaller means worse: Error 0, Fail 1, Warning 2, NoData 3, Manual 4, Pass 5, and
        /// NotApplicable or any other status 6. Worst, Summarize and child ordering all sort by
        /// this.
        /// </summary>
        private static int Rank(DisplayStatus s)
        {
            switch (s) { case DisplayStatus.Error: return 0; case DisplayStatus.Fail: return 1; case DisplayStatus.Warning: return 2; case DisplayStatus.NoData: return 3; case DisplayStatus.Manual: return 4; case DisplayStatus.Pass: return 5; }
            return 6;
        }

        /// <summary>
        /// First throws on an empty sequence; callers pass groups produced by GroupBy, which always
        /// hold at least one result.
        /// </summary>
        private static DisplayStatus Worst(IEnumerable<CheckResult> rs) { return rs.OrderBy(r => Rank(r.Status)).First().Status; }

        /// <summary>
        /// The first matching check decides: estimated exclusion, then missing data with unknown
        /// applicability, then the ApplicabilityUnknown code, then the status name for anything
        /// that is not NoData, and finally NoData split by message text into opening-information or
        /// measurement checks.
        /// </summary>
        internal static string ReviewLabel(CheckResult r)
        {
            if (r.ReasonCodes.Contains("RoomExclusionEstimated")) return "자동 제외(추정)";
            if (r.DataState == DataState.Missing && r.Applicability == Applicability.Unknown)
                return "대상·측정 자료 확인";
            if (r.ReasonCodes.Contains("ApplicabilityUnknown")) return "검사 대상 확인";
            if (r.Status != DisplayStatus.NoData) return r.Status.ToString();
            return r.Message?.Contains("개방 정보 미확인") == true
                || r.Message?.Contains("개폐 정보 미확인") == true ? "개방 정보 확인" : "측정 자료 확인";
        }

        /// <summary>
        /// Sorting by Rank before grouping puts labels in worst-first order because GroupBy keeps
        /// first-seen order; 2 Fail and 3 Pass results without review codes give the Fail count
        /// first, then the Pass count.
        /// </summary>
        static string Summarize(IEnumerable<CheckResult> rs)
        {
            var parts = rs.OrderBy(r => Rank(r.Status)).GroupBy(ReviewLabel).Select(g => $"{g.Key} {g.Count()}건");
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// With a threshold of 2.2, a maximum of 3 and unit m, this gives the operator followed by
        /// 2.2~3 m; without a threshold it falls back to the rule's free text, or empty.
        /// </summary>
        private static string ThresholdText(RuleDefinition rd)
        {
            if (rd == null) return "";
            if (rd.Threshold == null) return rd.ThresholdText ?? "";
            return $"{rd.Operator} {rd.Threshold:0.##}{(rd.ThresholdMax == null ? "" : "~" + rd.ThresholdMax.Value.ToString("0.##"))} {rd.Unit}";
        }

        /// <summary>
        /// Statuses not listed here, NotApplicable among them, get a dash.
        /// </summary>
        static string IconOf(DisplayStatus s)
        {
            switch (s) { case DisplayStatus.Fail: return "✖"; case DisplayStatus.Warning: return "✔"; case DisplayStatus.NoData: return "◌"; case DisplayStatus.Manual: return "✎"; case DisplayStatus.Pass: return "○"; case DisplayStatus.Error: return "ⓧ"; }
            return "-";
        }

        /// <summary>
        /// FindResource throws when a key is missing, so the theme must define every status key and
        /// SecondaryGray.
        /// </summary>
        Brush BrushOf(DisplayStatus s)
        {
            string key;
            switch (s) { case DisplayStatus.Fail: key = "StatusFail"; break; case DisplayStatus.Warning: key = "StatusWarning"; break; case DisplayStatus.NoData: key = "StatusNoData"; break; case DisplayStatus.Manual: key = "StatusManual"; break; case DisplayStatus.Pass: key = "StatusPass"; break; case DisplayStatus.Error: key = "StatusError"; break; default: key = "SecondaryGray"; break; }
            return (Brush)FindResource(key);
        }

        /// <summary>
        /// Shared by the chips; reading their IsChecked state happens inside Visible during
        /// Rebuild.
        /// </summary>
        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            Rebuild();
        }

        /// <summary>
        /// Needs a loaded run. With all chips on and no search text, each of the four grouping
        /// modes must yield exactly one result node per result; turning the review chip off must
        /// hide its four statuses; searching one rule id must give exactly that rule's results;
        /// selecting the first measured one must fill the details and enable both buttons.
        /// </summary>
        internal object VerifyControlsForTest()
        {
            if (_run == null) throw new InvalidOperationException("No results loaded");
            var chips = new[] { ChipFail, ChipWarn, ChipReview, ChipPass };
            var previous = chips.Select(c => c.IsChecked).ToArray();
            // Counts only nodes with a Result, meaning single-result rule nodes and child nodes,
            // which together hold each result once.
            List<ResultNode> ResultNodes() => Flatten(Tree.ItemsSource.Cast<ResultNode>())
                .Where(n => n.Result != null).ToList();
            string previousSearch = TbSearch.Text;
            int previousGroup = CbGroup.SelectedIndex;
            try
            {
                foreach (var chip in chips) chip.IsChecked = true;
                TbSearch.Text = "";
                for (int i = 0; i < 4; i++)
                {
                    CbGroup.SelectedIndex = i;
                    Rebuild();
                    if (ResultNodes().Count != _run.Results.Count)
                        throw new InvalidOperationException("Grouping lost results");
                }

                ChipReview.IsChecked = false;
                Rebuild();
                if (ResultNodes().Any(n => n.Result.Status == DisplayStatus.NoData ||
                    n.Result.Status == DisplayStatus.Manual ||
                    n.Result.Status == DisplayStatus.NotApplicable ||
                    n.Result.Status == DisplayStatus.Error))
                    throw new InvalidOperationException("Review-needed filter failed");

                ChipReview.IsChecked = true;
                TbSearch.Text = "TEST-DOOR-NOMINAL";
                Rebuild();
                var filtered = ResultNodes();
                if (filtered.Count != _run.Results.Count(r => r.RuleId == "TEST-DOOR-NOMINAL"))
                    throw new InvalidOperationException("Rule search failed");

                // First throws when no searched result has a numeric measurement; the exception
                // leaves the method after the finally block has restored the controls.
                var firstMeasured = filtered.First(n => n.Result.Measurement?.Value != null);
                Tree_SelectedItemChanged(Tree, new RoutedPropertyChangedEventArgs<object>(null, firstMeasured));

                if (!DetailText.Text.Contains("측정값") || !DetailText.Text.Contains("기준") ||
                    !DetailText.Text.Contains("근거") || !BtnSelect.IsEnabled || !BtnShow.IsEnabled)
                    throw new InvalidOperationException("Result details missing");
                return new { chips = 4, selectable = true, combinations = filtered.Count, detailsText = DetailText.Text };
            }
            finally
            {
                // Restores chips, search text and grouping, rebuilds, then reports a null
                // selection, which clears _selected, disables the buttons and resets the details.
                for (int i = 0; i < chips.Length; i++) chips[i].IsChecked = previous[i];
                TbSearch.Text = previousSearch;
                CbGroup.SelectedIndex = previousGroup;
                Rebuild();
                Tree_SelectedItemChanged(Tree, new RoutedPropertyChangedEventArgs<object>(_selected, null));
            }
        }

        /// <summary>
        /// Domain keys missing here are shown as their raw key by the GetValueOrDefault calls.
        /// </summary>
        static readonly Dictionary<string, string> DomainNames = new Dictionary<string, string>
        { { "arch", "건축" }, { "fire", "소방" }, { "mep", "기계" }, { "elec", "전기" }, { "site", "대지·주차·조경" }, { "struct", "구조" } };

        /// <summary>
        /// Rule nodes with several results have a Rule but no Result, so they show only rule-level
        /// lines; group nodes have neither and show the prompt.
        /// </summary>
        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            _selected = e.NewValue as ResultNode;
            var r = _selected?.Result;
            var rd = _selected?.Rule;
            // Select and show need at least one element id, matching the guard in SelectResult.
            bool canSelect = r != null && r.ElementIds.Count > 0;
            BtnSelect.IsEnabled = canSelect;
            BtnShow.IsEnabled = canSelect;
            DetailMore.IsExpanded = false;
            DetailMore.Visibility = rd == null ? Visibility.Collapsed : Visibility.Visible;
            DetailStatus.Visibility = r == null ? Visibility.Collapsed : Visibility.Visible;
            DetailHeading.Text = rd != null
                ? ShortRuleTitle(rd, rd.RuleId) + (string.IsNullOrWhiteSpace(r?.RoomName) ? "" : " · " + r.RoomName)
                : _selected?.Title ?? "상세 정보";
            if (rd == null) { DetailText.Text = "검토할 항목을 선택해 주세요."; RawDetailText.Text = ""; return; }
            // The raw text lists the rule line, description, result state triple, measurement with
            // its source and calculator, message, reason codes, threshold, law reference, excerpt
            // and provisional verdict.
            var raw = new StringBuilder();
            raw.AppendLine($"{rd.RuleId} v{rd.Version} · {DomainNames.GetValueOrDefault(rd.Domain, rd.Domain)} / {rd.Subcategory} / Level {rd.Level} · {rd.Status}");
            raw.AppendLine(rd.Description);
            if (r != null)
            {
                raw.AppendLine($"상태  {r.Status}  (적용 {r.Applicability} · 데이터 {r.DataState} · 판정 {r.Verdict})");
                if (r.Measurement?.Value != null)
                    raw.AppendLine($"측정값  {r.Measurement.Value:0.###} {r.Measurement.Unit}  ({r.Measurement.Source} · {r.Measurement.CalculatorId} v{r.Measurement.CalculatorVersion} · {r.Measurement.Quality})");
                else if (r.Measurement?.TextValue != null)
                    raw.AppendLine($"측정값  {r.Measurement.TextValue}  ({r.Measurement.Source} · {r.Measurement.Quality})");
                if (!string.IsNullOrEmpty(r.Message)) raw.AppendLine($"판정  {r.Message}");
                if (r.ReasonCodes.Count > 0) raw.AppendLine($"사유  {string.Join(", ", r.ReasonCodes)}");
            }
            raw.AppendLine($"기준  {ThresholdText(rd)}  · 측정항목 {rd.MeasureId ?? rd.MeasureAlias}");
            raw.AppendLine($"근거  {rd.LawReference}{(rd.EffectiveFrom.HasValue ? " · 시행 " + rd.EffectiveFrom.Value.ToString("yyyy-MM-dd") : "")}");
            if (!string.IsNullOrEmpty(rd.EvidenceExcerpt)) raw.AppendLine($"원문  \"{rd.EvidenceExcerpt}\"");
            if (r?.ProvisionalVerdict != null) raw.AppendLine($"참고 계산  {r.ProvisionalVerdict} (확정 판정 아님)");
            RawDetailText.Text = raw.ToString().TrimEnd();
            // Ratio measures display as percentages, so 0.125 becomes 12.5%; other values keep
            // three decimals and their unit, and the unit number is dropped, so 2.4 m stays 2.4 m.
            bool ratioMetric = rd.MeasureId == "room.legal_daylight_ratio" || rd.MeasureId == "room.legal_ventilation_ratio";
            string Format(double value, string unit) => ratioMetric
                ? $"{value * 100:0.##}%"
                : $"{value:0.###} {(unit == "number" ? "" : unit)}".TrimEnd();
            var d = new StringBuilder();
            if (r != null)
            {
                // Later lines may overwrite this text: a provisional verdict replaces it when the
                // verdict is undetermined, then each of the three reason codes below overrides it
                // in turn, so the last one present wins. The colour always follows Status.
                DetailStatus.Text = r.Status == DisplayStatus.Pass ? "적합"
                    : r.Status == DisplayStatus.Fail ? "부적합"
                    : r.Status == DisplayStatus.NoData ? "검토 필요 · " + ReviewLabel(r)
                    : r.Status == DisplayStatus.Manual ? "검토 필요 · 수동 검토"
                    : r.Status == DisplayStatus.NotApplicable ? "검토 필요 · 적용 제외"
                    : r.Status == DisplayStatus.Error ? "검토 필요 · 처리 오류" : "주의 · 확인 필요";
                if (r.Verdict == Verdict.Undetermined && r.ProvisionalVerdict != null)
                    DetailStatus.Text = (r.ProvisionalVerdict == Verdict.Pass ? "참고 충족"
                        : r.ProvisionalVerdict == Verdict.Fail ? "참고 미달" : "판단 보류") + " · 확정 판정 보류";
                DetailStatus.Foreground = BrushOf(r.Status);
                if (r.ReasonCodes.Contains("RoomExclusionEstimated"))
                    DetailStatus.Text = "자동 제외(추정) · 법적 제외 확정 아님";
                if (r.ReasonCodes.Contains("OpeningAreaPartial"))
                    DetailStatus.Text = "개방면적 부분 합계 · 전체 판정 보류";
                if (r.ReasonCodes.Contains("CeilingHeightReferenceOnly"))
                    DetailStatus.Text = "천장 평균높이 미확인 · 기준 비교 보류";
                // A measurement value takes priority over the result's own Measured value.
                double? measured = r.Measurement?.Value ?? r.Measured;
                // For an estimated exclusion, the measured-value line is replaced by an exclusion
                // note and the optional classification basis read from Evidence.
                if (r.ReasonCodes.Contains("RoomExclusionEstimated"))
                {
                    d.AppendLine("대상 판단   주택 부속공간으로 추정하여 검사를 생략했습니다.");
                    var basis = r.Evidence?["room_target_basis"];
                    if (basis != null) d.AppendLine($"분류 근거   {basis}");
                }
                else
                d.AppendLine($"측정값   {(measured.HasValue ? Format(measured.Value, r.Measurement?.Unit ?? r.Unit) : r.Measurement?.TextValue ?? "확인되지 않음")}{(r.DataState == DataState.Estimated ? " (추정값)" : "")}");
                // Adds a hint for the three review labels that need one; other labels add nothing.
                if (ReviewLabel(r) == "검사 대상 확인")
                    d.AppendLine("확인할 내용   이 요소의 법규 적용 조건을 확인해 주세요. 계산값이 있어도 대상 여부가 미확정이면 판정을 보류합니다.");
                else if (ReviewLabel(r) == "대상·측정 자료 확인")
                    d.AppendLine("확인할 내용   법규 적용 조건과 측정값이 모두 부족합니다.");
                else if (ReviewLabel(r) == "개방 정보 확인")
                    d.AppendLine("확인할 내용   창·패널 중 실제로 열리는 부분을 확인해 주세요. 개방 가능으로 확인되면 프로젝트 기본 개폐율을 적용할 수 있습니다.");
            }
            // Uses the same Format as the measurement, so ratio thresholds also display as
            // percentages; 0.1 shows as 10%.
            d.AppendLine($"기준      {(rd.Threshold == null ? rd.ThresholdText ?? "상세 정보 참조" : $"{rd.Operator} {Format(rd.Threshold.Value, rd.Unit)}{(rd.ThresholdMax == null ? "" : " ~ " + Format(rd.ThresholdMax.Value, rd.Unit))}")}");
            // Turns each reason code into a sentence; codes not listed, including codes with a
            // parenthesized suffix, get the generic sentence, and NoMapping or EmptyValue read
            // differently when the result needs opening information.
            string HumanReason(string code)
            {
                switch (code)
                {
                    case "EstimatedValue": return "추정값이므로 확인이 필요합니다.";
                    case "ApplicabilityUnknown": return "검사 대상 여부를 확인해 주세요.";
                    case "RoomExclusionEstimated": return "단독주택의 용도·경계·문 연결로 추정한 부속공간입니다. 실제 사용이 다르면 검사 대상으로 변경하세요.";
                    case "OpeningAreaPartial": return "개폐 정보를 모르는 커튼월 패널이 있습니다. 현재 수치는 확인 가능한 개방면적의 부분 합계입니다.";
                    case "CeilingHeightReferenceOnly": return "표시값은 대체 참고값이며 전체 마감면 평균높이는 확인되지 않았습니다.";
                    case "NoMapping":
                    case "EmptyValue":
                        return ReviewLabel(r) == "개방 정보 확인" ? "창·패널의 개방 가능 여부가 확인되지 않았습니다." : "검사에 필요한 값이 없습니다.";
                    case "MissingGeometry": return "계산에 필요한 형상이 없습니다.";
                    case "MissingRelation": return "요소 간 연결 정보를 확인해 주세요.";
                    case "ValueConflict": return "서로 다른 값이 있어 확인이 필요합니다.";
                    case "StairSelfGeometryNearContact":
                        return "계단 자체 표면이 가까이 겹쳐 유효높이를 확정할 수 없습니다. 디딤판·마감 형상을 확인해 주세요.";
                    case "StairOverheadNotDetected":
                        return "보행면 위의 상부 마감면이 검출되지 않았습니다. 개방된 공간인지 모델 형상 누락인지 확인이 필요합니다.";
                    case "StairLandingWalkingElevationConflict":
                        return "계단참 표고와 보행면 형상이 일치하지 않습니다.";
                    case "StairFinishAndSamplingUnconfirmed":
                        return "계단 마감면과 표본 사이의 좁은 장애물은 추가 확인이 필요합니다.";
                    case "CorridorOpeningsInsufficient":
                        return "복도 경로를 계산할 연결 출입구가 2개 미만입니다.";
                    case "CorridorRouteIncomplete":
                        return "일부 출입구 사이의 통행 경로를 확인하지 못했습니다.";
                    case "CorridorRouteCalculationLimit":
                        return "복도의 연결 출입구가 계산 한도(8개)를 넘었습니다.";
                    case "DoorOpeningInputsIncomplete":
                        return "문틀 안쪽 폭과 개방상태 총 돌출 폭이 모두 필요합니다.";
                    case "DoorOpeningInputsInvalid":
                    case "DoorOpeningInputsConflict":
                        return "문틀·개방상태 공제값의 단위와 충돌을 확인해 주세요.";
                    case "DoorOpenPositionAndFinishUnconfirmed":
                        return "계산에 사용한 문의 개방 상태와 실제 마감을 확인해 주세요.";
                    case "CorridorRoutesAndFinishUnconfirmed":
                        return "복도 출입구별 경로를 비교한 참고값입니다. 실제 통행 범위와 마감 확인이 필요합니다.";
                    case "BoundaryUncertain": return "기준 경계에 있어 확인이 필요합니다.";
                    default: return "상세 정보에서 확인 사유를 확인해 주세요.";
                }
            }

            if (r != null)
            {
                // Distinct collapses codes that map to the same sentence, so several unknown codes
                // print the generic sentence once.
                var reasons = r.ReasonCodes.Select(HumanReason).Distinct().ToList();
                if (reasons.Count > 0) d.AppendLine($"사유      {string.Join(" ", reasons)}");
                // Counts panels whose evidence sets user_type_openable as a boolean; the project
                // default ratio note is added when that marker appears anywhere in the panels'
                // serialized text.
                var panels = r.Measurement?.Evidence?["panel_opening_areas"];
                int panelCount = panels?.Count(p => p["evidence"]?["user_type_openable"]?.Type == Newtonsoft.Json.Linq.JTokenType.Boolean) ?? 0;
                if (panelCount > 0)
                    d.AppendLine($"개폐 근거   사용자 유형 지정 {panelCount}개 패널" + (panels.ToString().Contains("ProjectDefaultOpeningRatio") ? " · 프로젝트 기본 개폐율 가정 포함" : ""));
                if (r.Measurement?.CalculatorId == "Room.UnboundedHeight.Reference")
                    d.AppendLine("주의      Room 설정 높이입니다. 실제 마감 천장 높이는 확인이 필요합니다.");
                if (r.Measurement?.CalculatorId == "Room.CeilingGeometry.Reference")
                    d.AppendLine("주의      천장 하부 최소높이의 형상 근사값입니다. 법정 평균 반자높이는 아닙니다.");
                // The ceiling calculation note is skipped for user-confirmed values, since those
                // were not computed.
                if (rd.MeasureId == "room.legal_ceiling_height" && r.Measurement?.Value != null &&
                    r.Measurement.Source != MeasurementSource.UserConfirmed)
                    d.AppendLine($"천장 계산   {RoomLegalAutomatic.HeightNote(r.Measurement)}");
                if (r.Measurement?.CalculatorId == "Stair.WalkingFaces.VerticalClearance.Reference")
                    d.AppendLine("계산 근거   디딤판·계단참 표면에서 상부 면까지 수직거리의 표본 최소값입니다. 마감과 누락 구간 확인이 필요합니다.");
                // A missing or null count converts to null and then to 0, so no landing note is
                // added.
                if (((int?)r.Measurement?.Evidence?["excluded_landing_face_count"] ?? 0) > 0)
                    d.AppendLine("보행면 구분   계단참 표고 아래의 하부 턱을 보행면에서 제외했습니다.");
                var locationNote = r.Measurement?.Evidence?["location_note"];
                if (locationNote != null) d.AppendLine($"위치 근거   {locationNote}");
                if (rd.MeasureId == "stair.headroom" && r.DataState == DataState.Missing)
                    d.AppendLine("측정 확인   계단 디딤판·계단참과 상부 바닥·천장·보 형상 또는 유효높이 입력값이 필요합니다.");
                // StartsWith catches the parameterized form of the code that the exact-match
                // checks elsewhere do not.
                if (r.ReasonCodes.Any(code => code.StartsWith("ApplicabilityUnknown(gross_area:")))
                    d.AppendLine("적용 조건   프로젝트 연면적이 미확정입니다. 모델 추정 면적과 법정 연면적을 확인해 주세요.");
                // Lists each condition whose quality is not validated or whose value is absent or
                // JSON null, labelled by measure id; a condition with quality Estimated is listed
                // even when it has a value.
                if (r.Applicability == Applicability.Unknown &&
                    r.Evidence?["element_conditions"]?["measurements"] is Newtonsoft.Json.Linq.JArray conditions)
                {
                    string ConditionLabel(Newtonsoft.Json.Linq.JToken v)
                    {
                        string id = (string)v["measure_id"] ?? "적용 조건";
                        switch (id)
                        {
                            case "railing.roof_plaza": return "옥상광장 난간 여부";
                            case "railing.balcony_floor2_plus": return "2층 이상 노대등의 난간 여부";
                            case "railing.inaccessible": return "노대등에 출입할 수 없는 구조 여부";
                            case "stair.special_purpose": return "특수용도 계단 여부";
                            case "stair.indoor": return "옥내 계단 여부";
                            default: return ConditionInputs.Label(id);
                        }
                    }
                    // Quality may be serialized as a number or a name; integer 0 and the text
                    // Validated both count as validated.
                    bool Validated(Newtonsoft.Json.Linq.JToken q) => q?.Type == Newtonsoft.Json.Linq.JTokenType.Integer
                        ? (int)q == 0 : (string)q == "Validated";
                    var missing = conditions.Where(v => !Validated(v["quality"]) ||
                        (v["value"] is Newtonsoft.Json.Linq.JValue value && value.Type == Newtonsoft.Json.Linq.JTokenType.Null) ||
                        v["value"] == null).Select(ConditionLabel).Distinct().ToList();
                    if (missing.Count > 0)
                        d.AppendLine($"조건 확인   {string.Join(" · ", missing)} — 법규 설정 > 요소 치수 > 적용 조건");
                }
                // Both message checks apply only to results with missing data.
                if (r.DataState == DataState.Missing &&
                    (r.Message?.Contains("커튼월 패널") ?? false))
                    d.AppendLine("패널 근거   " + r.Message);
                if (r.DataState == DataState.Missing &&
                    (r.Message?.Contains("커튼월·유리문") ?? false))
                    d.AppendLine("확인      창 연결 또는 외부 문 유효면적 확인 필요");
                if (r.ProvisionalVerdict != null)
                    d.AppendLine($"참고      {(r.ProvisionalVerdict == Verdict.Pass ? "기준 충족" : r.ProvisionalVerdict == Verdict.Fail ? "기준 미달" : "판단 보류")} (확정 판정 아님)");
            }
            d.AppendLine($"근거      {(string.IsNullOrWhiteSpace(rd.LawReference) ? "상세 정보 참조" : rd.LawReference)}");
            if (rd.EffectiveFrom.HasValue) d.AppendLine($"규칙 적용일   {rd.EffectiveFrom.Value:yyyy-MM-dd}");
            DetailText.Text = d.ToString().TrimEnd();
        }

        /// <summary>
        /// Double-click follows the same path as the show button, and only while that button is
        /// enabled.
        /// </summary>
        private void Tree_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (BtnShow.IsEnabled) Show_Click(sender, e); }
        private void Select_Click(object sender, RoutedEventArgs e) { SelectResult(false); }
        private void Show_Click(object sender, RoutedEventArgs e) { SelectResult(true); }
        /// <summary>
        /// The result and document id are captured before the delegate is handed to
        /// RevitEventRunner, so a later selection change does not alter what is selected; errors
        /// from ResultSelection.Apply are shown instead of thrown.
        /// </summary>
        private void SelectResult(bool zoom)
        {
            var r = _selected?.Result; string documentId = _run?.DocumentId;
            if (r == null || documentId == null || r.ElementIds.Count == 0) return;
            RevitEventRunner.Instance.Run(app =>
            {
                var uidoc = app.ActiveUIDocument; if (uidoc == null) return;
                try { ResultSelection.Apply(uidoc, documentId, r, zoom); }
                catch (Exception ex) { MessageWindow.Show("검토 결과", ex.Message); }
            });
        }

        /// <summary>
        /// Opens the folder holding the archive through the shell.
        /// </summary>
        private void Archive_Click(object sender, RoutedEventArgs e)
        {
            if (_archivePath != null) Process.Start(new ProcessStartInfo(Path.GetDirectoryName(_archivePath)) { UseShellExecute = true });
        }

        /// <summary>
        /// Reloads the archive from disk rather than using _run, and writes UTF-8 without a byte
        /// order mark.
        /// </summary>
        private void Diagnostic_Click(object sender, RoutedEventArgs e)
        {
            if (_archivePath == null) return;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "집계와 오류 코드만 저장 (도면 정보·원본 로그 제외)",
                Filter = "진단 요약|*.json",
                FileName = "bimchecker-diagnostic.json"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var archive = RunArchive.Load(_archivePath);
                File.WriteAllText(dlg.FileName, DiagnosticSummary.Create(archive).ToString(),
                    new UTF8Encoding(false));
            }
            catch (Exception ex) { MessageWindow.Show("진단 요약 저장", ex.Message); }
        }

        /// <summary>
        /// Opens only for Manual results, with an archive, and while the snapshot is not stale.
        /// </summary>
        private void ManualReview_Click(object sender, RoutedEventArgs e)
        {
            if (_archivePath == null || _selected?.Result?.Status != DisplayStatus.Manual || IsSnapshotStale)
                return;
            try
            {
                new ManualReviewWindow(_archivePath, _selected.Result).ShowDialog();
            }
            catch (Exception ex) { MessageWindow.Show("수동 검토 기록", ex.Message); }
        }

        /// <summary>
        /// The report is written beside the archive with its extension changed, so run.json becomes
        /// run.html in the same folder, and is then opened through the shell.
        /// </summary>
        private void Report_Click(object sender, RoutedEventArgs e)
        {
            if (_archivePath == null) return;
            try
            {
                var html = Path.ChangeExtension(_archivePath, ".html");
                HtmlReport.Save(RunArchive.Load(_archivePath), html);
                Process.Start(new ProcessStartInfo(html) { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Error("HtmlReport", ex); MessageWindow.Show("리포트", ex.Message); }
        }

        /// <summary>
        /// The default file name carries the current timestamp; the report is built from the
        /// reloaded archive and opened after saving.
        /// </summary>
        private void Excel_Click(object sender, RoutedEventArgs e)
        {
            if (_archivePath == null) return;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "새 Excel 보고서 저장",
                Filter = "Excel 통합문서|*.xlsx",
                FileName = "BIM검토_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                ExcelReport.Save(RunArchive.Load(_archivePath), dlg.FileName);
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Error("ExcelReport", ex); MessageWindow.Show("Excel 보고서", ex.Message); }
        }

        /// <summary>
        /// The archive is loaded before the print dialog, so a load error appears without asking
        /// for a printer. The page fits the printable area, and an infinite column width keeps one
        /// column.
        /// </summary>
        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (_archivePath == null) return;
            try
            {
                var archive = RunArchive.Load(_archivePath);
                var dialog = new System.Windows.Controls.PrintDialog();
                if (dialog.ShowDialog() != true) return;

                var document = new System.Windows.Documents.FlowDocument
                {
                    FontFamily = new System.Windows.Media.FontFamily("Malgun Gothic"),
                    FontSize = 10,
                    PageWidth = dialog.PrintableAreaWidth,
                    PageHeight = dialog.PrintableAreaHeight,
                    PagePadding = new System.Windows.Thickness(30),
                    ColumnWidth = double.PositiveInfinity
                };
                void Add(string text, bool heading = false)
                {
                    document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text)) { FontSize = heading ? 15 : 10, KeepTogether = true });
                }
                Add("BIM 검토 결과 — " + archive.Snapshot.Project.Title, true);
                Add(archive.Run.Summary());
                Add(ReadinessSummary.Build(archive.Run, archive.Package));
                Add($"검토 {archive.Run.StartedAt:yyyy-MM-dd HH:mm:ss} · 기준일 {archive.Run.BaseDate:yyyy-MM-dd}\n" +
                    $"패키지 {archive.Run.PackageId} · 프로필 {archive.Run.ProfileName}");
                foreach (var result in archive.Run.Results)
                {
                    // Matches rule id and version, so the printed rule is the one recorded with
                    // the result, whereas the pane uses the latest version.
                    var rule = archive.Package.Rules.FirstOrDefault(r => r.RuleId == result.RuleId && r.Version == result.RuleVersion);
                    Add($"[{result.Status}] {result.RuleId} v{result.RuleVersion} — {rule?.Title}", true);
                    Add($"대상: {result.SubjectKey}\n확정: {result.Verdict} / 잠정: {result.ProvisionalVerdict}\n{result.Message}\n" +
                        $"사유: {string.Join(", ", result.ReasonCodes)}\n근거: {rule?.LawReference}\n{rule?.EvidenceExcerpt}");
                }
                dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, "BIM 검토 결과");
            }
            catch (Exception ex) { Log.Error("PrintReport", ex); MessageWindow.Show("인쇄 / PDF", ex.Message); }
        }

        /// <summary>
        /// Compares the chosen older archive's run against the displayed run, older first; the
        /// summary counts changes by kind, and the detail lists at most 40 changes.
        /// </summary>
        private void Compare_Click(object sender, RoutedEventArgs e)
        {
            if (_run == null || _archivePath == null) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "비교할 이전 검토 결과 선택",
                Filter = "검토 결과|*.json",
                InitialDirectory = Path.GetDirectoryName(_archivePath)
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var old = RunArchive.Load(dlg.FileName);
                var changes = RunComparer.Compare(old.Run, _run);
                string summary = string.Join(" · ", changes.GroupBy(x => x.Kind)
                    .Select(g => $"{KindName(g.Key)} {g.Count()}건"));
                string detail = string.Join("\n", changes.Take(40)
                    .Select(c => $"{c.RuleId} — {KindName(c.Kind)} {c.Note}"));
                MessageWindow.Show("회차 비교", summary.Length == 0 ? "비교할 확정 위반 없음" : summary, detail);
            }
            catch (Exception ex) { Log.Error("RunComparer", ex); MessageWindow.Show("회차 비교", ex.Message); }
        }

        /// <summary>
        /// Any kind not listed falls to the recheck label.
        /// </summary>
        internal static string KindName(RunChangeKind kind)
        {
            switch (kind)
            {
                case RunChangeKind.NewFailure: return "신규 위반";
                case RunChangeKind.Resolved: return "해결됨";
                case RunChangeKind.PersistentFailure: return "기존 위반";
                case RunChangeKind.NoLongerObserved: return "대상 미검출";
                default: return "재확인 필요";
            }
        }

        /// <summary>
        /// Hands the rerun to RevitEventRunner with the application; a new run is expected to
        /// arrive through Load.
        /// </summary>
        private void Rerun_Click(object sender, RoutedEventArgs e)
        {
            RevitEventRunner.Instance.Run(app => Commands.RunCheckCommand.RunAndShow(app));
        }

        /// <summary>
        /// Builds the readiness summary from the displayed run and package rather than from the
        /// archive.
        /// </summary>
        private void Readiness_Click(object sender, RoutedEventArgs e)
        {
            if (_run == null || _pkg == null) return;
            MessageWindow.Show("모델 점검", _docTitle ?? "", ReadinessSummary.Build(_run, _pkg), "M");
        }
    }
}
