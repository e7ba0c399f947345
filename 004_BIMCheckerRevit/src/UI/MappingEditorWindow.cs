/*
 * Builds a code-only WPF editor in which the user links a rule package's element and room measures
 * to Revit parameters and edits a name dictionary, then writes a new package containing that
 * profile. The constructor loads the source profile's maps and names into two observable
 * collections, which the two grids bind to and the save path reads back. Candidate lookup works in
 * steps: scan the selected row's category through the injected callback, rank the results, then
 * apply a chosen candidate only to the row and category that were scanned. Adding or deleting map
 * rows, editing either grid, changing the name list and applying a candidate all clear the
 * confirmation checkbox. Saving commits pending edits, validates, requires the checkbox, writes
 * the package and reloads it before SavedPath is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;
using Microsoft.Win32;
namespace BIMChecker.Revit.UI;

public sealed class MappingEditorWindow : Window
{
  private readonly RulePackage _package;
  /// <summary>
  /// Working rows for the parameter grid; rows enter only through the add button, and Save and
  /// SaveConfirmedToPath snapshot them into the profile.
  /// </summary>
  private readonly ObservableCollection<MeasureMap> _maps;
  /// <summary>
  /// Working rows for the name dictionary; unlike the map grid, the user adds and deletes these
  /// rows directly in the grid.
  /// </summary>
  private readonly ObservableCollection<NameMapping> _names;
  private readonly DataGrid _nameGrid = new() { AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true };
  private readonly TextBox _name = new() { MinWidth = 250 };
  private readonly TextBox _description = new() { MinWidth = 300 };
  private readonly DataGrid _grid = new()
  {
    AutoGenerateColumns = false,
    CanUserAddRows = false,
    CanUserDeleteRows = false,
    SelectionMode = DataGridSelectionMode.Single
  };
  private readonly TextBlock _detail = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) };
  private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
  /// <summary>
  /// Stays null unless SaveConfirmedToPath finishes both the write and the reload, so a caller can
  /// treat null as "nothing saved".
  /// </summary>
  public string? SavedPath { get; private set; }
  public string? SavedProfileName { get; private set; }
  /// <summary>
  /// Must be ticked before either save path proceeds; many handlers reset it so confirmation always
  /// follows the latest change.
  /// </summary>
  private readonly CheckBox _confirmed = new()
  {
    Content = "측정 정의와 실제 파라미터의 의미·단위를 확인했습니다.",
    Margin = new Thickness(0, 8, 0, 8)
  };

  public MappingEditorWindow(
    RulePackage package,
    MappingProfile? source,
    Func<string, CandidateScanResult>? scanCandidates = null)
  {
    _package = package;
    // A null source starts the editor with no maps; a source with null Names starts with an empty
    // dictionary.
    _maps = new ObservableCollection<MeasureMap>(source is null ? [] : ProfileEditorService.Copy(source.Maps));
    _names = new ObservableCollection<NameMapping>(source?.Names is null ? [] : ProfileEditorService.Copy(source.Names));
    Title = "매핑 편집기"; Width = 1150; Height = 720;
    EditorWindowTheme.Apply(this);
    var workArea = SystemParameters.WorkArea;
    MaxHeight = workArea.Height;
    MaxWidth = workArea.Width;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    _name.Text = source?.Name ?? "사용자 프로필";
    _description.Text = source?.Description ?? "";
    var root = new DockPanel { Margin = new Thickness(20) };
    Content = root;
    var top = new StackPanel();
    DockPanel.SetDock(top, Dock.Top);
    root.Children.Add(top);
    top.Children.Add(new TextBlock { Text = "측정항목을 Revit 파라미터에 연결", FontSize = 20, Margin = new Thickness(0, 0, 0, 12) });
    top.Children.Add(new TextBlock
    {
      Text = "GUID · BuiltIn · 정확한 이름 중 한 가지를 입력하세요. 원본은 보존하고 새 규칙 패키지로 저장합니다.",
      TextWrapping = TextWrapping.Wrap
    });
    var meta = new WrapPanel { Margin = new Thickness(0, 12, 0, 12) };
    meta.Children.Add(new TextBlock { Text = "프로필 이름  ", VerticalAlignment = VerticalAlignment.Center });
    meta.Children.Add(_name);
    meta.Children.Add(new TextBlock { Text = "   설명  ", VerticalAlignment = VerticalAlignment.Center });
    meta.Children.Add(_description);
    top.Children.Add(meta);
    var add = new WrapPanel();
    // Only measures with scope "element" or "room" can be mapped here; others never appear in the
    // picker.
    var measures = new ComboBox
    {
      Width = 460,
      ItemsSource = package.Measures.Where(m => m.Scope == "element" || m.Scope == "room").ToList(),
      DisplayMemberPath = nameof(MeasureDefinition.MeasureId)
    };
    if (measures.Items.Count > 0) measures.SelectedIndex = 0;
    add.Children.Add(measures);
    add.Children.Add(Button("매핑 추가", (_, _) =>
    {
      if (measures.SelectedItem is not MeasureDefinition m) return;
      // A measure with no target category defaults to "Rooms", and the row's value kind starts as
      // the measure's value type.
      var map = new MeasureMap { MeasureId = m.MeasureId, RevitCategory = m.TargetCategory ?? "Rooms", ValueKind = m.ValueType };
      _maps.Add(map); _grid.SelectedItem = map; _grid.ScrollIntoView(map); _confirmed.IsChecked = false;
    }));
    add.Children.Add(Button("선택 삭제", (_, _) => { if (_grid.SelectedItem is MeasureMap dead) _maps.Remove(dead); _confirmed.IsChecked = false; }));
    top.Children.Add(add);
    var candidateRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
    var candidates = new ComboBox { Width = 650, DisplayMemberPath = nameof(CandidateRecommendation.Display) };
    // Shared by the scan and apply handlers: they record which row and category the current
    // candidate list was ranked for.
    MeasureMap? scannedRow = null;
    string? scannedCategory = null;
    candidateRow.Children.Add(candidates);
    var scan = Button("모델 후보 조회", (_, _) =>
    {
      // Commits any in-progress edit first, so a category just typed into the grid is the one
      // scanned.
      _grid.CommitEdit(DataGridEditingUnit.Cell, true); _grid.CommitEdit(DataGridEditingUnit.Row, true);
      if (_grid.SelectedItem is not MeasureMap row || scanCandidates is null) return;
      try
      {
        // Recorded before the callback runs, so even a failed scan sets the row and category that
        // apply will later compare against.
        scannedRow = row; scannedCategory = row.RevitCategory;
        var result = scanCandidates(row.RevitCategory);
        // A row is looked up by MeasureId, falling back to Measure; a missing definition throws
        // and is reported by the catch below.
        var measure = _package.FindMeasure(row.MeasureId ?? row.Measure)
                      ?? throw new InvalidOperationException("측정 정의 없음");
        candidates.ItemsSource = CandidateRecommender.Rank(measure, row.RevitCategory, result.Candidates);
        // Leaves nothing selected, so the user must pick a candidate explicitly; the test helper
        // checks for this.
        candidates.SelectedIndex = -1;
        _status.Text = $"{result.Summary} · 추천 점수는 검수 결과가 아닙니다. 이유를 확인하고 직접 선택하세요.\n{string.Join("\n", result.Diagnostics)}";
      }
      catch (Exception ex) { candidates.ItemsSource = null; _status.Text = "후보 조회 실패: " + ex.Message; }
    });
    scan.IsEnabled = scanCandidates is not null;
    candidateRow.Children.Add(scan);
    candidateRow.Children.Add(Button("후보 적용", (_, _) =>
    {
      // CommitEdit returns false when a cell fails validation, for example malformed JSON in the
      // condition column, and nothing is applied.
      if (!_grid.CommitEdit(DataGridEditingUnit.Cell, true) || !_grid.CommitEdit(DataGridEditingUnit.Row, true))
      { _status.Text = "입력 중인 셀을 확인해 주세요."; return; }
      // Example: scan row A while its category is Walls, then change it to Doors; the categories
      // differ, so the user must scan again.
      if (_grid.SelectedItem is not MeasureMap row || !ReferenceEquals(row, scannedRow)
          || row.RevitCategory != scannedCategory)
      { _status.Text = "선택한 행의 후보를 다시 조회해 주세요."; return; }
      if (candidates.SelectedItem is not CandidateRecommendation selected) return;
      var measure = _package.FindMeasure(row.MeasureId ?? row.Measure);
      if (measure is null) return;
      // Ranks the single chosen candidate again against the row's current measure and category, so
      // the blocked decision reflects the row as it is now rather than the earlier list.
      var current = CandidateRecommender.Rank(measure, row.RevitCategory,
        [selected.Candidate]).Single();
      if (current.Blocked)
      { _status.Text = "후보 적용 차단: " + current.Reason; return; }
      current.Candidate.Apply(row);
      // Clears the calculator ID so the row is defined by the parameter fields that Apply just
      // wrote.
      row.Formula = null;
      // Redraws the rows so the values written by Apply appear in the grid.
      _grid.Items.Refresh();
      _confirmed.IsChecked = false;
      _status.Text = "후보 적용됨. 측정 정의와 실제 값의 의미·단위를 확인해 주세요.";
    }));
    top.Children.Add(candidateRow);
    var bottom = new StackPanel();
    DockPanel.SetDock(bottom, Dock.Bottom);
    root.Children.Add(bottom);
    bottom.Children.Add(_detail);
    bottom.Children.Add(_confirmed);
    bottom.Children.Add(_status);
    var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
    buttons.Children.Add(Button("새 패키지 저장", Save));
    buttons.Children.Add(Button("취소", (_, _) => Close()));
    bottom.Children.Add(buttons);
    _grid.Margin = new Thickness(0, 12, 0, 0);
    _grid.ItemsSource = _maps;
    // The measure column is read-only; a row's measure is fixed when the add button creates it.
    Col("측정항목", nameof(MeasureMap.MeasureId), 210, true);
    _grid.Columns.Add(new DataGridComboBoxColumn { Header = "카테고리", ItemsSource = ProfileEditorService.Categories, SelectedItemBinding = new Binding(nameof(MeasureMap.RevitCategory)), Width = 120 });
    _grid.Columns.Add(new DataGridComboBoxColumn { Header = "범위", ItemsSource = new[] { "instance", "type", "both" }, SelectedItemBinding = new Binding(nameof(MeasureMap.ApplyTo)), Width = 90 });
    Col("공유 GUID", nameof(MeasureMap.SharedParamGuid), 230, false); Col("BuiltIn ID", nameof(MeasureMap.BuiltInParam), 180, false);
    Col("정확한 이름", nameof(MeasureMap.ParameterName), 170, false); Col("순서", nameof(MeasureMap.Priority), 65, false);
    // The value-kind choices are the distinct value types across all measures, plus "computed".
    _grid.Columns.Add(new DataGridComboBoxColumn { Header = "자료형/계산", ItemsSource = package.Measures.Select(m=>m.ValueType).Concat(new[]{"computed"}).Distinct().ToList(), SelectedItemBinding = new Binding(nameof(MeasureMap.ValueKind)), Width = 110 });
    Col("등록 계산기 ID", nameof(MeasureMap.Formula), 190, false);
    foreach ((var header, var path) in new[]{("조건 JSON", nameof(MeasureMap.Condition)), ("승인 대체 JSON", nameof(MeasureMap.Fallback))})
    {
      // The converter moves JSON text in and out of the property; on LostFocus a conversion
      // exception or a failed validation rule marks the cell invalid, which later makes CommitEdit
      // fail.
      var binding = new Binding(path) { Converter = new MappingJsonConverter(), ValidatesOnExceptions = true, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus };
      binding.ValidationRules.Add(new MappingJsonValidationRule());

      _grid.Columns.Add(new DataGridTextColumn { Header = header, Width = 250, Binding = binding });
    }
    _grid.SelectionChanged += (_, _) => ShowDetail();
    _grid.BeginningEdit += (_, _) => _confirmed.IsChecked = false;
    var tabs = new TabControl();
    tabs.Items.Add(new TabItem { Header = "파라미터 연결", Content = _grid });
    var nameTab = new DockPanel();
    var nameHelp = new TextBlock
    {
      Text = "마지막 빈 행에서 추가 · Delete로 삭제. use는 원본 Room 이름 → 표준 용도, name은 이름 필터, kind/stair_kind는 종류 필터에 적용합니다.",
      TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 8, 4, 8)
    };
    DockPanel.SetDock(nameHelp, Dock.Top);
    nameTab.Children.Add(nameHelp);
    _nameGrid.ItemsSource = _names;
    _nameGrid.Columns.Add(new DataGridComboBoxColumn { Header = "카테고리", ItemsSource = ProfileEditorService.Categories, SelectedItemBinding = new Binding(nameof(NameMapping.Category)), Width = 150 });
    _nameGrid.Columns.Add(new DataGridComboBoxColumn { Header = "필드", ItemsSource = new[] { "use", "name", "kind", "stair_kind" }, SelectedItemBinding = new Binding(nameof(NameMapping.Field)), Width = 130 });
    _nameGrid.Columns.Add(new DataGridTextColumn { Header = "원본 이름", Binding = new Binding(nameof(NameMapping.Original)), Width = 270 });
    _nameGrid.Columns.Add(new DataGridTextColumn { Header = "표준 이름", Binding = new Binding(nameof(NameMapping.Canonical)), Width = 270 });
    _nameGrid.BeginningEdit += (_, _) => _confirmed.IsChecked = false;
    _names.CollectionChanged += (_, _) => _confirmed.IsChecked = false;
    nameTab.Children.Add(_nameGrid);
    tabs.Items.Add(new TabItem { Header = "이름 사전", Content = nameTab });
    root.Children.Add(tabs);
    // Selecting the first row fills the detail panel on open; with no rows, the panel stays empty
    // until a row is selected.
    if (_maps.Count > 0) _grid.SelectedIndex = 0;
  }
  /// <summary>
  /// Builds a padded button with its click handler attached; every button in this window is built
  /// this way.
  /// </summary>
  private static Button Button(string title, RoutedEventHandler action)
  { var b = new Button { Content = title, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0) }; b.Click += action; return b; }
  /// <summary>
  /// Commits both grids, then throws instead of writing a status message. It skips Validate and the
  /// file dialog, which Save performs before calling it.
  /// </summary>
  internal void SaveConfirmedToPath(string path)
  {
    if (!_grid.CommitEdit(DataGridEditingUnit.Cell, true) || !_grid.CommitEdit(DataGridEditingUnit.Row, true)
        || !_nameGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !_nameGrid.CommitEdit(DataGridEditingUnit.Row, true))
      throw new InvalidOperationException("입력 중인 셀을 확인해 주세요.");
    if (!_confirmed.IsChecked.GetValueOrDefault()) throw new InvalidOperationException("사용자 확인이 필요합니다.");
    var profile = new MappingProfile { Name = _name.Text.Trim(), Description = _description.Text.Trim(),
      Maps = _maps.ToList(), Names = _names.Count == 0 ? null : _names.ToList() };
    ProfileEditorService.SaveNew(ProfileEditorService.CreatePackage(_package, profile), path);
    // The written file is loaded again with checksum checks, so a package that cannot be read
    // back throws here, before SavedPath is set and before the caller closes the window.
    RulePackage.Load(path, verifyChecksum: true);
    SavedPath = path; SavedProfileName = profile.Name;
  }
  /// <summary>
  /// Drives the real scan and apply handlers by raising click events, checking that no candidate is
  /// preselected and that applying does not tick the checkbox.
  /// </summary>
  internal void VerifyCandidateSaveForTest(string measureId, string builtIn, string path)
  {
    _grid.SelectedItem = _maps.Single(m => m.MeasureId == measureId);
    // The control list is captured once, before the scan; the candidate combo box is already in it
    // because the constructor created it.
    var controls = LogicalDescendants(this).ToList(); Click("모델 후보 조회");
    // Picks out the candidate box as the only combo box whose ItemsSource the scan has set to a
    // ranked list.
    var candidates = controls.OfType<ComboBox>().Single(c => c.ItemsSource is List<CandidateRecommendation>);
    if (candidates.SelectedItem is not null) throw new InvalidOperationException("Candidate was implicitly selected");
    candidates.SelectedItem = candidates.Items.Cast<CandidateRecommendation>().First(c =>
      !c.Blocked && c.Candidate.BuiltIn == builtIn);
    Click("후보 적용");
    if (_confirmed.IsChecked.GetValueOrDefault()) throw new InvalidOperationException("Candidate was implicitly confirmed");
    _confirmed.IsChecked = true; SaveConfirmedToPath(path); Close();

    // Finds the button by its exact caption and throws unless exactly one matches.
    void Click(string title)
      => controls.OfType<Button>().Single(b => Equals(b.Content, title)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
  }
  /// <summary>
  /// Same styling and wiring as Button, exposed internally as a static helper.
  /// </summary>
  internal static Button CreateButton(string title, RoutedEventHandler action)
  { var b = new Button { Content = title, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0) }; b.Click += action; return b; }

  /// <summary>
  /// Adds a text column to the map grid bound to the named MeasureMap property.
  /// </summary>
  private void Col(string header, string path, int width, bool readOnly = false)
    => _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = width, IsReadOnly = readOnly });
  private void ShowDetail()
  {
    if (_grid.SelectedItem is not MeasureMap map) { _detail.Text = "측정항목을 추가하거나 선택하면 정의와 영향 규칙 수를 확인할 수 있습니다."; return; }
    var definition = _package.FindMeasure(map.MeasureId ?? map.Measure);
    // Each rule's MeasureId or alias is resolved, and distinct RuleIds whose definition matches
    // are counted. Example: one RuleId present in two versions counts once.
    var affected = _package.Rules.Where(r => _package.FindMeasure(r.MeasureId ?? r.MeasureAlias)?.MeasureId == definition?.MeasureId).Select(r => r.RuleId).Distinct().Count();
    _detail.Text = definition is null ? "측정 정의 없음"
      : $"{definition.DisplayName} · {definition.ValueType} / {definition.CanonicalUnit} · 검수 상태: {definition.Status} · 연결 규칙 {affected}건(전체 버전·상태 기준)\n{definition.Definition}\n산정 규약: {definition.ConventionNote ?? "미기재"}\n출처: {definition.DefinitionSource ?? "미기재"}";
  }
  /// <summary>
  /// Commits edits, validates, checks confirmation and asks for a file name, in that order; any
  /// failed step only sets the status text and leaves the window open.
  /// </summary>
  private void Save(object sender, RoutedEventArgs e)
  {
    if (!_grid.CommitEdit(DataGridEditingUnit.Cell, true) || !_grid.CommitEdit(DataGridEditingUnit.Row, true)) { _status.Text = "입력 중인 셀을 확인해 주세요."; return; }
    if (!_nameGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !_nameGrid.CommitEdit(DataGridEditingUnit.Row, true)) { _status.Text = "이름 사전 입력을 확인해 주세요."; return; }
    var profile = new MappingProfile { Name = _name.Text.Trim(), Description = _description.Text.Trim(), Maps = _maps.ToList(), Names = _names.Count == 0 ? null : _names.ToList() };
    var issues = ProfileEditorService.Validate(_package, profile);
    // At most the first five issues are shown, one per line.
    if (issues.Count > 0) { _status.Text = string.Join("\n", issues.Take(5)); return; }
    if (_confirmed.IsChecked != true) { _status.Text = "실제 파라미터와 측정 정의를 확인한 후 확인란을 선택해 주세요."; return; }
    var dialog = new SaveFileDialog
    {
      Title = "사용자 매핑을 포함한 새 패키지 저장", Filter = "SQLite 규칙 패키지|*.db",
      FileName = $"rules_package_local_{DateTime.Now:yyyyMMdd_HHmmss}.db", OverwritePrompt = true
    };
    if (dialog.ShowDialog(this) != true) return;
    try
    {
      // The window closes only if writing and reloading both succeed; otherwise the catch shows
      // the error and the window stays open.
      SaveConfirmedToPath(dialog.FileName);
      Close();
    }
    catch (Exception ex) { _status.Text = "저장 실패: " + ex.Message + "\n기존 파일 대신 새 파일명을 선택해 주세요."; }
  }

  /// <summary>
  /// Walks the logical tree depth first, yielding each node before its children, and starts with
  /// the given node itself.
  /// </summary>
  internal static IEnumerable<DependencyObject> LogicalDescendants(DependencyObject node)
  {
    yield return node;
    foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
      foreach (var descendant in LogicalDescendants(child)) yield return descendant;
  }
}
