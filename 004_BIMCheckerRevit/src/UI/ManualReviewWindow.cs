/*
 * Builds a WPF dialog for appending a manual review record to one check result in an archive, and
 * lists the earlier records for that same result. The constructor lays out the inputs, loads
 * matching history from ManualReviewStore once, and wires the save button to SaveConfirmed, which
 * writes through ManualReviewStore.Append. SavedPath is null until the first successful append,
 * and stays set afterwards, so each window adds at most one record.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BIMChecker.Core.Results;

namespace BIMChecker.Revit.UI;

public sealed class ManualReviewWindow : Window
{
    private readonly string _archivePath;
    private readonly CheckResult _target;
    internal readonly TextBox Reviewer = new() { MaxLength = 200 };
    internal readonly TextBox Evidence = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MaxLength = 20000 };
    internal readonly TextBox Checklist = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90 };
    /// <summary>
    /// The default index 2 is the "needs further checking" entry. SaveConfirmed casts the index
    /// straight to ManualReviewConclusion, so this item order must match the enum's values.
    /// </summary>
    internal readonly ComboBox Conclusion = new() { ItemsSource = new[] { "만족", "미달", "추가 확인 필요" }, SelectedIndex = 2 };
    internal readonly CheckBox Confirmed = new() { Content = "기재한 근거와 체크리스트를 직접 확인했습니다.", Margin = new Thickness(0, 12, 0, 8) };
    internal readonly Button SaveButton = new() { Content = "검토 기록 추가", Padding = new Thickness(15, 7, 15, 7), HorizontalAlignment = HorizontalAlignment.Right };
    private readonly TextBlock _notice = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public string? SavedPath { get; private set; }

    public ManualReviewWindow(string archivePath, CheckResult target)
    {
        _archivePath = archivePath; _target = target;
        Title = "수동 검토 기록 · " + target.RuleId; Width = 620; Height = 720; MinWidth = 420; MinHeight = 420;
        EditorWindowTheme.Apply(this); WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "현재 실행의 수동 검토 항목에 기록을 추가합니다. 자동 판정과 기존 기록은 유지됩니다.", TextWrapping = TextWrapping.Wrap });
        Add("확인자", Reviewer); Add("검토 결론", Conclusion);
        Add("근거 (도서·조문·페이지 또는 확인 내용)", Evidence); Add("확인한 체크리스트 (한 줄에 한 항목)", Checklist);
        panel.Children.Add(Confirmed); panel.Children.Add(SaveButton); panel.Children.Add(_notice);
        // History is read only here, matched on rule id, rule version, subject key and scope key
        // together; a record saved from this window does not appear until the window is reopened.
        var previous = BIMChecker.Core.Results.ManualReviewStore.Load(archivePath).Where(r => r.RuleId == target.RuleId && r.RuleVersion == target.RuleVersion && r.SubjectKey == target.SubjectKey && r.ScopeKey == target.ScopeKey).ToList();
        panel.Children.Add(new TextBlock { Text = "이전 검토 기록 " + previous.Count + "건", Margin = new Thickness(0, 18, 0, 4) });
        foreach (var r in previous) panel.Children.Add(new TextBlock { Text = r.ReviewedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz") + " · " + r.Reviewer + " · " + Label(r.Conclusion) + "\n" + r.Evidence + "\n" + string.Join("\n", r.Checklist.Select(s => "• " + s)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // On failure the message is shown and the button stays enabled so the user can retry; it
        // is disabled only after a successful append.
        SaveButton.Click += (_, _) => { try { SaveConfirmed(); _notice.Text = "검토 기록을 추가했습니다. 창을 닫고 다시 열면 전체 이력을 볼 수 있습니다."; SaveButton.IsEnabled = false; } catch (Exception ex) { _notice.Text = ex.Message; } };

        // Local helper that captures panel, adding a caption above each input in call order.
        void Add(string label, System.Windows.Controls.Control input)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 12, 0, 4) });
            panel.Children.Add(input);
        }
    }

    internal static string Label(ManualReviewConclusion value) => value switch { ManualReviewConclusion.Satisfied => "만족", ManualReviewConclusion.NotSatisfied => "미달", _ => "추가 확인 필요" };
    internal string SaveConfirmed()
    {
        // The checkbox guard runs before the already-saved guard, so an unchecked box is reported
        // first.
        if (Confirmed.IsChecked != true) throw new InvalidOperationException("직접 확인한 뒤 확인란을 선택해 주세요.");
        if (SavedPath is not null) throw new InvalidOperationException("이미 저장한 창입니다. 새 검토는 창을 다시 열어 추가해 주세요.");
        // Splitting on both CR and LF with RemoveEmptyEntries drops blank lines, e.g. "a\r\n\r\nb"
        // gives ["a", "b"]; lines of only spaces are kept.
        return SavedPath = BIMChecker.Core.Results.ManualReviewStore.Append(_archivePath, _target, Reviewer.Text, Evidence.Text, Checklist.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), (ManualReviewConclusion)Conclusion.SelectedIndex);
    }
}
