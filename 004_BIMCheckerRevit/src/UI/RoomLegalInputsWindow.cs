/*
 * Shows a WPF editor in which each room of an extracted model gets three yes/no check targets
 * (ceiling, daylight, ventilation) and three numeric values. Each of these starts from a saved
 * configuration, an explicit model flag or an automatic estimate. Curtain-wall panel groups can be
 * marked fixed or openable, and those choices, together with the editable default opening percent,
 * feed back into the automatic ventilation figures through RefreshVentilation. Row, Cell and
 * TargetCell raise change notifications so the grids, labels and tooltips follow every edit. The
 * apply button runs BuildConfiguration, which validates and commits edits, stores the result in
 * Configuration and passes the opening percent to the optional save callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Rules;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.UI;

/// <summary>
/// Built entirely in code with no XAML. The constructor fills PanelTypes and Rows before building
/// the controls, and Configuration stays null until BuildConfiguration succeeds.
/// </summary>
internal sealed class RoomLegalInputsWindow : Window {
    /// <summary>
    /// One entry per room, ordered by level and then number, and used as the main grid's
    /// ItemsSource.
    /// </summary>
    internal readonly ObservableCollection<Row> Rows = new();
    /// <summary>
    /// One entry per room and curtain-wall type group; when this stays empty, the panel grid and
    /// its expander are never created.
    /// </summary>
    internal readonly ObservableCollection<PanelTypeRow> PanelTypes = new();
    private readonly ExtractModel _model;
    private readonly RoomLegalInputConfiguration? _previous;
    private readonly DataGrid _grid;
    /// <summary>
    /// Null when there are no panel groups, so every use checks for null first.
    /// </summary>
    private readonly DataGrid? _panelGrid;
    private readonly TextBox _openingPercent;
    /// <summary>
    /// Opening percent used for openable panels that have no detailed opening data; it starts from
    /// the saved configuration or 25, and only TryUpdateOpeningPercent changes it.
    /// </summary>
    private double _defaultOpenablePercent;
    private readonly Action<double>? _saveOpeningPercent;
    /// <summary>
    /// Flattens every group that has an explicit fixed or openable choice into a map from panel key
    /// to openable flag. Groups left on automatic add nothing, so the calculator falls back to
    /// model data for their panels. If a key appears in two groups, the later group's value wins.
    /// </summary>
    private Dictionary<string, bool> PanelChoices() {
        var result = new Dictionary<string, bool>();
        foreach (var row in PanelTypes.Where(r => r.IsOpenable.HasValue)) foreach (var panel in row.Group.Panels) result[panel.Key.ToString()!] = row.IsOpenable!.Value;
        return result;
    }
    /// <summary>
    /// Applies one value to all three targets of every selected room. It gathers rows selected
    /// whole and rows that own selected cells, removing duplicates. It returns the number of
    /// distinct rows so the caller can report "nothing selected" when the count is zero.
    /// </summary>
    internal int SetSelectedTargets(bool required) {
        var rows = _grid.SelectedItems.OfType<Row>()
            .Concat(_grid.SelectedCells.Select(c => c.Item).OfType<Row>())
            .Distinct().ToList();
        foreach (var row in rows) {
            // SetUserValue, rather than the Value setter, marks the target as a user choice even
            // when it already held this value, so BuildConfiguration saves it.
            row.Habitable.SetUserValue(required);
            row.DaylightTarget.SetUserValue(required);
            row.VentilationTarget.SetUserValue(required);
        }
        return rows.Count;
    }
    public RoomLegalInputConfiguration? Configuration { get; private set; }
    /// <summary>
    /// View model for one row of the panel grid. It maps a combo-box text to a tri-state openable
    /// flag and calls back into the window whenever the choice changes.
    /// </summary>
    internal sealed class PanelTypeRow : INotifyPropertyChanged {
        /// <summary>
        /// Order matters. Index 0 means automatic (IsOpenable null), index 1 means fixed (false)
        /// and index 2 means openable (true). IsOpenable and the constructor both rely on these
        /// positions.
        /// </summary>
        public static readonly string[] Choices = ["자동 (모델 정보)", "고정 (0%)", "개폐 가능 (기본율 가정)"];
        private string _choice;
        private readonly Action _changed;
        public PanelOpeningGroup Group { get; }
        public string Room => Group.RoomName;
        public string Type => Group.TypeName;
        public int Count => Group.Panels.Count;
        public bool NeedsReview { get; private set; }
        /// <summary>
        /// Compared by string, so any text other than the last two entries reads as automatic.
        /// </summary>
        public bool? IsOpenable => _choice switch {
            var x when x == Choices[1] => false,
            var x when x == Choices[2] => true,
            _ => null
        };
        public string State => NeedsReview ? "모델 변경 · 재확인"
            : IsOpenable.HasValue ? "사용자 유형 지정"
            : "모델에 없으면 미확인";
        /// <summary>
        /// Ignores repeated and unknown values. A real change clears the review flag, notifies the
        /// dependent bindings, then runs the window callback that recalculates ventilation.
        /// </summary>
        public string Choice {
            get => _choice;
            set {
                if (value == _choice) return;
                if (!Choices.Contains(value)) return;
                _choice = value;
                NeedsReview = false;
                foreach (var name in new[] { nameof(Choice), nameof(State), nameof(IsOpenable), nameof(NeedsReview) })
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                _changed();
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// A saved choice restores the matching combo entry. NeedsReview is set when a saved choice
        /// exists but the group no longer matches it, for example when the panels in the model
        /// changed.
        /// </summary>
        public PanelTypeRow(PanelOpeningGroup group, PanelTypeOpeningInput? saved, Action changed) {
            Group = group; _changed = changed;
            _choice = saved == null ? Choices[0] : saved.IsOpenable ? Choices[2] : Choices[1];
            NeedsReview = saved != null && !group.Matches(saved);
        }
    }
    /// <summary>
    /// One numeric input (height in m, or daylight or ventilation in %). It holds a formatted
    /// automatic value beside the text the user sees; Value shows the user's text when modified and
    /// otherwise the automatic text.
    /// </summary>
    public sealed class Cell : INotifyPropertyChanged {
        public string Automatic { get; private set; } = "";
        public string CalculationNote { get; set; } = "";
        public string Tooltip => IsModified ? "사용자 수정값 우선 적용" : CalculationNote;
        private string _value = "";
        public bool IsModified { get; private set; }
        public bool NeedsReview { get; private set; }
        /// <summary>
        /// A blank entry reverts to the automatic text and counts as unmodified, which also drops
        /// the review flag. For example, with Automatic "2.4", typing "2.6" marks the cell
        /// modified, and clearing the box shows "2.4" again. Any non-blank text counts as modified,
        /// even text equal to the automatic value.
        /// </summary>
        public string Value {
            get => _value;
            set {
                if (_value == value) return;
                IsModified = !string.IsNullOrWhiteSpace(value);
                _value = IsModified ? value : Automatic;
                if (!IsModified) NeedsReview = false;
                Notify();
            }
        }
        public string State => IsModified ? (NeedsReview ? "재확인" : "수정") : (Automatic == "" ? "없음" : "참고 계산");
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify() { foreach (var name in new[] { nameof(Value), nameof(IsModified), nameof(NeedsReview), nameof(State), nameof(Tooltip) }) PropertyChanged?.Invoke(this, new(name)); }
        /// <summary>
        /// The automatic value is rounded to at most four decimals (0.123456 becomes "0.1235"),
        /// while a manual value keeps full "G" precision. NeedsReview is raised only for a manual
        /// value that was saved against a model that no longer matches.
        /// </summary>
        public Cell(double? automatic, double? manual, bool stale) { Automatic = automatic?.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) ?? ""; _value = manual?.ToString("G", System.Globalization.CultureInfo.InvariantCulture) ?? Automatic; IsModified = manual.HasValue; NeedsReview = IsModified && stale; }
        /// <summary>
        /// Replaces only the automatic side. A manual value on screen is kept, but the notification
        /// still refreshes State and Tooltip.
        /// </summary>
        public void UpdateAutomatic(double? value, string note) {
            Automatic = value?.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            CalculationNote = note;
            if (!IsModified) _value = Automatic;
            Notify();
        }
        /// <summary>
        /// Discards the user's value outright, including a value that is still flagged for review.
        /// </summary>
        public void Reset() { _value = Automatic; IsModified = false; NeedsReview = false; Notify(); }
        /// <summary>
        /// Returns null for unmodified cells so the automatic value is never stored as a manual
        /// one. The text must parse with the invariant culture as a finite number of zero or more;
        /// "2,5", "-1" or "NaN" raise an error that BuildConfiguration prefixes with the room name.
        /// </summary>
        public double? ManualValue() {
            if (!IsModified) return null;
            if (!double.TryParse(Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) || !UnitConverter.IsFinite(number) || number < 0) throw new InvalidOperationException("0 이상의 숫자를 입력하세요.");
            return number;
        }
    }
    /// <summary>
    /// Tri-state target flag (null means undecided) with a Reason string. The reason "사용자 선택" is
    /// the only thing that marks it as user-modified.
    /// </summary>
    public sealed class TargetCell : INotifyPropertyChanged {
        private bool? _value;
        public string Label {
            // Checked in priority order: review first, then undecided, then whether the reason is
            // an automatic estimate, an explicit model value or something else such as a user
            // choice.
            get {
                if (NeedsReview) return "재확인";
                if (!Value.HasValue) return "미확정";
                if (Reason.StartsWith("자동 추정")) return Value.Value ? "자동 대상" : "자동 제외(추정)";
                if (Reason == "모델 명시값") return Value.Value ? "모델 대상" : "모델 제외";
                return Value.Value ? "지정 대상" : "지정 제외";
            }
        }
        public string Reason { get; private set; }
        public bool IsModified => Reason == "사용자 선택";
        /// <summary>
        /// Bridges the two-state checkbox to the nullable value. Null shows unchecked, and any
        /// click stores a definite true or false as a user choice.
        /// </summary>
        public bool IsSelected { get => Value == true; set => Value = value; }
        public bool NeedsReview { get; private set; }
        /// <summary>
        /// Changes only when the value really differs. This is why SetUserValue exists for bulk
        /// assignment that must mark the reason even without a change.
        /// </summary>
        public bool? Value { get => _value; set {
            if (_value == value) return;
            _value = value; Reason = "사용자 선택"; NeedsReview = false; Notify();
        } }

        public void SetUserValue(bool value) {
            _value = value;
            Reason = "사용자 선택";
            NeedsReview = false;
            Notify();
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify() { foreach (var name in new[] { nameof(Value), nameof(IsSelected), nameof(Reason), nameof(IsModified), nameof(NeedsReview), nameof(Label) }) PropertyChanged?.Invoke(this, new(name)); }
        /// <summary>
        /// Constructing a target does not mark it as user-modified unless the reason passed in is
        /// "사용자 선택".
        /// </summary>
        public TargetCell(bool? value, string reason, bool stale) { _value = value; Reason = reason; NeedsReview = stale; }
    }
    /// <summary>
    /// Grid row for one room. It aggregates three target cells and three numeric cells, holds the
    /// editable RoomLegalInput copy and re-raises cell changes as row-level summary properties.
    /// </summary>
    public sealed class Row : INotifyPropertyChanged {
        public string Room { get; set; } = "";
        /// <summary>
        /// Either a fresh input keyed to the room or a copy of the saved one; the memo edits
        /// Evidence on this object directly.
        /// </summary>
        public RoomLegalInput Input { get; set; } = new();
        public Cell Height { get; set; } = new(null, null, false);
        public Cell Daylight { get; set; } = new(null, null, false);
        public Cell Ventilation { get; set; } = new(null, null, false);
        public TargetCell Habitable { get; set; } = new(null, "미확인", false);
        public TargetCell DaylightTarget { get; set; } = new(null, "미확인", false);
        public TargetCell VentilationTarget { get; set; } = new(null, "미확인", false);
        /// <summary>
        /// Drives the memo column's blue text, so only a user-entered memo counts, not the
        /// generated basis.
        /// </summary>
        public bool HasUserMemo => !string.IsNullOrWhiteSpace(Input.Evidence);
        /// <summary>
        /// True while the memo box is being typed into, so it shows the stored memo, even when
        /// empty, instead of the generated basis.
        /// </summary>
        private bool _memoEditing;
        /// <summary>
        /// Collapses CRLF, CR and LF into spaces so the single-line memo box and the stored
        /// evidence stay on one line.
        /// </summary>
        private static string SingleLine(string text) => text.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
        public string MemoText {
            // Shows the user memo when one exists or editing is underway, otherwise the generated
            // calculation basis.
            get => SingleLine(_memoEditing || !string.IsNullOrWhiteSpace(Input.Evidence) ? Input.Evidence : CalculationBasis);
            set {
                Input.Evidence = SingleLine(value ?? "");
                PropertyChanged?.Invoke(this, new(nameof(MemoText)));
                PropertyChanged?.Invoke(this, new(nameof(HasUserMemo)));
            }
        }
        /// <summary>
        /// Called before the first keystroke, paste or delete lands. Switching to the stored memo
        /// first makes the edit apply to the memo text rather than copying the generated basis into
        /// Evidence.
        /// </summary>
        public void BeginMemoEdit() {
            if (_memoEditing) return;
            _memoEditing = true;
            PropertyChanged?.Invoke(this, new(nameof(MemoText)));
        }
        /// <summary>
        /// After focus leaves, a memo left blank falls back to showing the generated basis.
        /// </summary>
        public void EndMemoEdit() {
            _memoEditing = false;
            PropertyChanged?.Invoke(this, new(nameof(MemoText)));
        }
        public string CalculationBasis => "채광: " + Basis(Daylight) + " | 환기: " + Basis(Ventilation);
        // 대상 자동판단/사용자 선택을 명시. Tooltip으로 노출.
        public string TargetReason => $"천장 대상: {Habitable.Reason}\n채광 대상: {DaylightTarget.Reason}\n환기 대상: {VentilationTarget.Reason}";
        public string TargetState =>
            $"천장:{Label(Habitable)} / 채광:{Label(DaylightTarget)} / 환기:{Label(VentilationTarget)}";
        /// <summary>전체 요약 (대상 + 수치).</summary>
        public string State => $"{TargetState}\n{$"천장:{Height.State} / 채광:{Daylight.State} / 환기:{Ventilation.State}"}";
        private static string Label(TargetCell cell) => cell.Label;
        /// <summary>
        /// Keeps the automatic note visible next to a user override so the reference calculation
        /// stays in view.
        /// </summary>
        private static string Basis(Cell cell) => cell.IsModified
            ? "사용자 수정값 적용 (자동 참고: " + cell.CalculationNote + ")"
            : cell.CalculationNote;
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Subscribes to the cell instances present at the time of the call. Replacing a cell
        /// afterwards leaves the new one unobserved, so the constructor calls this only after
        /// assigning all six cells.
        /// </summary>
        public void Observe() {
            foreach (var cell in new[] { Habitable, DaylightTarget, VentilationTarget }) cell.PropertyChanged += (_, _) => {
                PropertyChanged?.Invoke(this, new(nameof(State)));
                PropertyChanged?.Invoke(this, new(nameof(TargetReason)));
            };
            foreach (var cell in new[] { Height, Daylight, Ventilation }) cell.PropertyChanged += (_, _) => {
                PropertyChanged?.Invoke(this, new(nameof(State)));
                PropertyChanged?.Invoke(this, new(nameof(CalculationBasis)));
                PropertyChanged?.Invoke(this, new(nameof(MemoText)));
            };
        }
    }
    /// <summary>
    /// Builds the data first, then the layout. Panel rows are created before room rows so that
    /// PanelChoices can feed the automatic ventilation of every room. The model is required;
    /// previous, the save callback and the project context may be null.
    /// </summary>
    public RoomLegalInputsWindow(ExtractModel model, RoomLegalInputConfiguration? previous, Action<double>? saveOpeningPercent = null, ProjectContext? project = null) {
        _model = model; _previous = previous; _saveOpeningPercent = saveOpeningPercent;
        _defaultOpenablePercent = previous?.DefaultOpenablePercent ?? 25;
        Title = "천장·채광·환기"; Width = 1200; Height = 740; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        EditorWindowTheme.Apply(this, null);
        // When no saved configuration exists or it no longer matches the model, saved values are
        // still loaded but flagged for review through !current.
        var current = previous?.Matches(model) == true;
        // Links each panel group to its saved choice by room key and type key, and wires
        // RefreshVentilation as the change callback. That callback stays harmless during
        // construction because Rows is still empty.
        foreach (var group in PanelOpeningTypes.Groups(model)) PanelTypes.Add(new PanelTypeRow(group, previous?.PanelOpenings.FirstOrDefault(p => p.RoomKey == group.RoomKey && p.TypeKey == group.TypeKey), RefreshVentilation));
        var panelChoices = PanelChoices();
        var suggestions = RoomTargetSuggestion.Build(model, project);
        foreach (var room in model.Rooms.OrderBy(r => r.Level).ThenBy(r => r.Number)) {
            var saved = previous?.Rooms.FirstOrDefault(r => r.RoomKey == room.Key.ToString());
            // The lookup throws if the suggestion builder returned no entry for a room key.
            var suggestion = suggestions[room.Key.ToString()!];
            Row row = new() { Room = $"{room.Level} · {room.Number} {room.Name}", Input = saved == null ? new RoomLegalInput { RoomKey = room.Key.ToString()! } : ProfileEditorService.Copy(saved) };
            // Uses the current default opening percent and panel choices. This is also the exact
            // path RefreshVentilation repeats later for ventilation.
            double? Automatic(string code) => RoomLegalAutomatic.Calculate(model, room, code, _defaultOpenablePercent, panelChoices)?.Value;
            // Precedence is the saved value, then the explicit model flag, then the suggestion
            // tuple. A saved entry counts when it has a value or merely a recorded source for that
            // key, so a saved "undecided" still overrides the model. Saved targets are flagged for
            // review when the model no longer matches.
            TargetCell Target(string key, bool? modelValue, bool? savedValue) {
                if (saved != null && (savedValue.HasValue || saved.TargetSources.ContainsKey(key)))
                    return new(savedValue, saved.TargetSources.TryGetValue(key, out var src) ? src : "사용자 선택", !current);
                return modelValue.HasValue ? new(modelValue, "모델 명시값", false) : new(suggestion.Item1, suggestion.Item2, false);
            }
            row.Habitable = Target("habitable", room.IsHabitable, saved?.IsHabitable);
            row.DaylightTarget = Target("daylight", room.IsDaylightRequired, saved?.IsDaylightRequired);
            row.VentilationTarget = Target("ventilation", room.IsVentilationRequired, saved?.IsVentilationRequired);
            row.Height = new(Automatic("room.legal_ceiling_height"), saved?.CeilingHeight, !current);
            // Daylight and ventilation ratios become percent for display, so a ratio of 0.125
            // shows as 12.5.
            row.Daylight = new(Automatic("room.legal_daylight_ratio") is { } ds ? ds * 100 : null, saved?.DaylightPercent, !current);
            row.Ventilation = new(Automatic("room.legal_ventilation_ratio") is { } vs ? vs * 100 : null, saved?.VentilationPercent, !current);
            // Calculated again here because the note needs the whole measurement and its evidence,
            // not only the value.
            var vent = RoomLegalAutomatic.Calculate(model, room, "room.legal_ventilation_ratio", _defaultOpenablePercent, panelChoices);
            row.Ventilation.CalculationNote = VentilationNote(room, vent, panelChoices);
            // The height and daylight notes are computed with a fixed 25 percent and no panel
            // choices, apart from the value calculation above.
            var height = RoomLegalAutomatic.Calculate(model, room, "room.legal_ceiling_height", 25, null);
            row.Height.CalculationNote = RoomLegalAutomatic.HeightNote(height);
            var daylight = RoomLegalAutomatic.Calculate(model, room, "room.legal_daylight_ratio", 25, null);
            // With no value, a missing-window explanation is shown. When a calculator other than
            // the reference ratio supplied the value, it is marked as a model figure. Otherwise
            // the prefix depends on the evidence (curtain-wall glazing, declared door areas or
            // plain windows) and the area is rebuilt as ratio times room area, so a ratio of 0.1
            // in a 20㎡ room reads "2㎡ ÷ 실 20㎡".
            row.Daylight.CalculationNote = daylight?.Value == null
                ? RoomLegalAutomatic.MissingWindowNote(model, room, "room.legal_daylight_ratio", 25, null)
                : (daylight.CalculatorId != "Room.WindowAreaRatio.Reference"
                    ? "모델 제공 수치 · 참고값"
                    : (daylight.Evidence?["panel_glazing_areas"]?.HasValues == true ? "커튼월 포함 "
                        : daylight.Evidence?["door_declared_areas"]?.HasValues == true ? "창·문 면적 "
                        : "창 ") + $"{daylight.Value.Value * room.Area:0.##}㎡ ÷ 실 {room.Area:0.##}㎡" +
                       (daylight.Evidence?.ToString().Contains("Glazing.") == true ? " · 유리 형상 참고" : ""));
            row.Observe();
            Rows.Add(row);
        }
        // The dock order sets the layout. The hint goes on top, the footer at the bottom, then the
        // bulk buttons and optional panel expander below the hint, and the main grid, added last,
        // fills the remaining space.
        var dock = new DockPanel { Margin = new Thickness(16) };
        dock.SetResourceReference(Panel.BackgroundProperty, "BackgroundColor");
        Content = dock;
        var hint = new TextBlock { Text = "용도와 공간 관계로 대상을 자동 분류합니다. 체크 아래 자동 대상·자동 제외(추정)·미확정을 표시합니다. 사용자 지정이 우선입니다.\n환기는 고정창이 아니고, 개방면적 정보가 없으면 임의 개폐율로 계산합니다.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(hint, Dock.Top); dock.Children.Add(hint);
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); dock.Children.Add(bottom);
        var status = new TextBlock { Text = "필요한 항목만 수정한 뒤 ‘설정에 반영’ 후 저장하세요. 자동 판단은 설정창을 열지 않아도 실행됩니다. 자동 제외는 단독주택의 용도·경계·문 연결을 함께 본 추정입니다. 실제 사용이 다르면 체크를 바꾸세요. 미확정도 가능한 수치를 참고 계산합니다.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        bottom.Children.Add(status);
        var footerRow = new DockPanel { LastChildFill = false }; bottom.Children.Add(footerRow);
        var actions = new StackPanel { Orientation = Orientation.Horizontal }; DockPanel.SetDock(actions, Dock.Right); footerRow.Children.Add(actions);
        var accept = new Button { Content = "설정에 반영", MinWidth = 121, Padding = new Thickness(12, 6, 12, 6) }; actions.Children.Add(accept);
        // Validation errors are shown in the status text and the window stays open. DialogResult
        // is set only while the window is visible, so the same handler path works when the window
        // is not on screen.
        accept.Click += (_, _) => {
            try {
                ApplyConfiguration();
                if (IsVisible) DialogResult = true;
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        var cancel = new Button { Content = "취소", IsCancel = true, MinWidth = 121, Margin = new Thickness(8, 0, 0, 0) }; cancel.Click += (_, _) => Close(); actions.Children.Add(cancel);
        var defaults = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(defaults, Dock.Top); dock.Children.Add(defaults);
        // Two buttons are created, one assigning all three targets and one removing them for the
        // selected rows.
        foreach (var required in new[] { true, false }) {
            var pick = new Button {
                Content = required ? "선택 Room 3종 대상" : "선택 Room 3종 제외",
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip =
                    "선택한 Room의 천장·채광·환기 검사 대상을 함께 지정합니다. 설정에 반영 후 저장됩니다."
            };
            pick.Click += (_, _) => {
                int n = SetSelectedTargets(required);
                status.Text = n == 0 ? "대상을 지정할 Room을 선택하세요." : $"{n}개 Room의 3종 검사 대상을 {(required ? "지정" : "제외")}했습니다. 설정에 반영 후 저장하세요.";
            };
            defaults.Children.Add(pick);
        }
        if (PanelTypes.Count > 0) {
            // Panel grid, capped in height so a long list of curtain-wall types does not push the
            // room grid out of view.
            _panelGrid = new DataGrid { ItemsSource = PanelTypes, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, MaxHeight = 160 };
            _panelGrid.Columns.Add(new DataGridTextColumn { Header = "ROOM", Binding = new Binding(nameof(PanelTypeRow.Room)), IsReadOnly = true, Width = 300 });
            _panelGrid.Columns.Add(new DataGridTextColumn { Header = "커튼월 유형", Binding = new Binding(nameof(PanelTypeRow.Type)), IsReadOnly = true, Width = 250 });
            _panelGrid.Columns.Add(new DataGridTextColumn { Header = "개수", Binding = new Binding(nameof(PanelTypeRow.Count)), IsReadOnly = true, Width = 55 });
            // Combo text turns blue when a group has an explicit fixed or openable choice, and
            // stays black on automatic.
            var choiceStyle = new Style(typeof(ComboBox));
            choiceStyle.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty,
                System.Windows.Media.Brushes.Black));
            foreach (bool value in new[] { true, false }) {
                var changed = new DataTrigger {
                    Binding = new Binding(nameof(PanelTypeRow.IsOpenable)), Value = value
                };
                changed.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty,
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0x78, 0xD7))));
                choiceStyle.Triggers.Add(changed);
            }
            // PropertyChanged updates push each selection straight into Choice, so ventilation
            // values refresh as soon as a choice is picked.
            _panelGrid.Columns.Add(new DataGridComboBoxColumn {
                Header = "개폐 지정", ItemsSource = PanelTypeRow.Choices,
                SelectedItemBinding = new Binding(nameof(PanelTypeRow.Choice)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = 210,
                ElementStyle = choiceStyle,
                EditingElementStyle = choiceStyle
            });
            _panelGrid.Columns.Add(new DataGridTextColumn { Header = "상태", Binding = new Binding(nameof(PanelTypeRow.State)), IsReadOnly = true, MinWidth = 165, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            var panelContent = new StackPanel();
            panelContent.Children.Add(new TextBlock { Text = "같은 Room·유형의 패널을 한 번에 지정합니다. 개폐 가능 지정 후 상세값이 없으면 아래 기본 개폐율을 사용합니다.", Margin = new Thickness(0, 4, 0, 4) });
            panelContent.Children.Add(_panelGrid);
            var panelExpander = new Expander {
                Header = $"커튼월 개폐 지정 ({PanelTypes.Count}개 Room·유형)",
                Content = panelContent,
                Margin = new Thickness(0, 0, 0, 8),
                IsExpanded = previous?.PanelOpenings.Count > 0
            };
            DockPanel.SetDock(panelExpander, Dock.Top);
            dock.Children.Add(panelExpander);
        }
        // The room name column is frozen so it stays visible while the wide memo column scrolls.
        _grid = new DataGrid { ItemsSource = Rows, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, FrozenColumnCount = 1 };
        dock.Children.Add(_grid);
        _grid.Columns.Add(new DataGridTextColumn { Header = "ROOM", Binding = new Binding(nameof(Row.Room)), IsReadOnly = true, MinWidth = 240, Width = 267 });
        // 대상(천장·채광·환기)과 수치(m/%)는 별개 항목 — 한 열에 체크·수치·대상 상태를 함께 둔다.
        foreach (var pair in new[] { ("✎ 천장(m)", "Height", nameof(Row.Habitable)),
              ("✎ 채광(%)", "Daylight", nameof(Row.DaylightTarget)),
              ("✎ 환기 개방면적(%)", "Ventilation", nameof(Row.VentilationTarget)) }) {
            // Each pair is header text, the Row property of the numeric cell, and the Row property
            // of the target cell. Every cell stacks a checkbox and a text box over a small state
            // label.
            var content=new FrameworkElementFactory(typeof(DockPanel));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            var header=new FrameworkElementFactory(typeof(CheckBox));
            header.SetValue(DockPanel.DockProperty, Dock.Left);
            header.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            header.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 8, 0));
            // Two-way binding to IsSelected, so a click immediately turns the target into a user
            // choice.
            header.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding {
                Path = new PropertyPath(pair.Item3+"."+nameof(TargetCell.IsSelected)),
                Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            header.SetBinding(FrameworkElement.ToolTipProperty, new Binding {
                Path = new PropertyPath(pair.Item3+"."+nameof(TargetCell.Reason))
            });
            // The checkbox background is highlighted only when the target holds a user choice.
            var checkStyle=new Style(typeof(CheckBox));
            var checkModified=new DataTrigger { Binding=new Binding(pair.Item3+".IsModified"), Value=true };
            checkModified.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(255,231,153))));
            checkStyle.Triggers.Add(checkModified);
            header.SetValue(FrameworkElement.StyleProperty, checkStyle);
            content.AppendChild(header);
            var edit=new FrameworkElementFactory(typeof(TextBox));
            edit.SetValue(FrameworkElement.StyleProperty, CellStyle(typeof(TextBox),pair));
            edit.SetValue(Control.BorderThicknessProperty,new Thickness(1));
            edit.SetResourceReference(Control.BorderBrushProperty,"DimensionInputBorder");
            edit.SetValue(FrameworkElement.MinWidthProperty,60.0);
            // Updates on every keystroke, so clearing the box reverts to the automatic value at
            // once.
            edit.SetBinding(TextBox.TextProperty,new Binding{Path=new PropertyPath(pair.Item2+".Value"),Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged});
            edit.SetBinding(FrameworkElement.ToolTipProperty,new Binding{Path=new PropertyPath(pair.Item2+".Tooltip")});
            content.AppendChild(edit);
            var cellPanel=new FrameworkElementFactory(typeof(StackPanel));
            cellPanel.AppendChild(content);
            var stateLabel=new FrameworkElementFactory(typeof(TextBlock));
            stateLabel.SetBinding(TextBlock.TextProperty,new Binding{Path=new PropertyPath(pair.Item3+".Label")});
            stateLabel.SetBinding(FrameworkElement.ToolTipProperty,new Binding{Path=new PropertyPath(pair.Item3+".Reason")});
            stateLabel.SetValue(TextBlock.FontSizeProperty,11.0);
            // The label is gray by default, orange when undecided and blue when the user chose it;
            // the later trigger wins when both apply.
            var labelStyle=new Style(typeof(TextBlock));
            labelStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty,Brushes.DimGray));
            var noValue=new DataTrigger { Binding=new Binding(pair.Item3+".Value"), Value=null };
            noValue.Setters.Add(new Setter(TextBlock.ForegroundProperty,Brushes.DarkOrange));
            labelStyle.Triggers.Add(noValue);
            var changed=new DataTrigger { Binding=new Binding(pair.Item3+".IsModified"), Value=true };
            changed.Setters.Add(new Setter(TextBlock.ForegroundProperty,new SolidColorBrush(Color.FromRgb(0,120,215))));
            labelStyle.Triggers.Add(changed);
            stateLabel.SetValue(FrameworkElement.StyleProperty,labelStyle);
            stateLabel.SetValue(FrameworkElement.MarginProperty,new Thickness(5,1,0,2));
            cellPanel.AppendChild(stateLabel);
            // The ventilation column is slightly wider for its longer header. Sorting uses the
            // cell's Value text.
            _grid.Columns.Add(new DataGridTemplateColumn { Header = pair.Item1, Width=pair.Item2=="Ventilation" ? 137 : 130,
                SortMemberPath=pair.Item2+".Value",
                CellTemplate = new DataTemplate { VisualTree = cellPanel } });
        }
        // 값이 없으면 자동 계산 근거, 사용자 입력 시 메모를 사용한다.
        var memoFactory = new FrameworkElementFactory(typeof(TextBox));
        // Based on the application's TextBox style so the theme's template is kept while colours
        // are overridden.
        var memoStyle = new Style(typeof(TextBox), (Style)FindResource(typeof(TextBox)));
        memoStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
        memoStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
        var memoChanged = new DataTrigger {
            Binding = new Binding(nameof(Row.HasUserMemo)), Value = true
        };
        memoChanged.Setters.Add(new Setter(Control.ForegroundProperty,
            new SolidColorBrush(Color.FromRgb(0, 120, 215))));
        memoStyle.Triggers.Add(memoChanged);
        memoFactory.SetValue(FrameworkElement.StyleProperty, memoStyle);
        memoFactory.SetBinding(TextBox.TextProperty, new Binding {
            Path = new PropertyPath(nameof(Row.MemoText)),
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        memoFactory.SetValue(TextBox.TextWrappingProperty, TextWrapping.NoWrap);
        memoFactory.SetValue(System.Windows.Controls.Primitives.TextBoxBase.AcceptsReturnProperty, false);
        memoFactory.SetValue(FrameworkElement.ToolTipProperty,
            "입력하면 자동 근거를 사용자 메모로 바꿉니다. 메모를 비우고 나가면 자동 근거가 다시 표시됩니다.");
        memoFactory.SetValue(Control.BorderThicknessProperty, new Thickness(1));
        memoFactory.SetResourceReference(Control.BorderBrushProperty, "DimensionInputBorder");
        memoFactory.SetValue(FrameworkElement.HeightProperty, 26.0);
        memoFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Any text entry, paste, Backspace or Delete switches the row into memo editing before the
        // change is applied. Other keys such as arrows leave the generated basis displayed.
        memoFactory.AddHandler(TextCompositionManager.PreviewTextInputEvent, new TextCompositionEventHandler((sender, e) => {
            if (sender is TextBox { DataContext: Row row }) row.BeginMemoEdit();
        }));
        memoFactory.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler((sender, e) => {
            // 붙여넣기도 첫 문자 입력과 동일하게 자동 생성 근거 대신 사용자 메모로 시작한다.
            if (sender is TextBox { DataContext: Row row }) row.BeginMemoEdit();
        }));
        memoFactory.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler((sender, e) => {
            if (e.Key == Key.Back || e.Key == Key.Delete)
                if (sender is TextBox { DataContext: Row row }) row.BeginMemoEdit();
        }));
        // Losing focus ends editing, so an empty memo shows the generated basis again.
        memoFactory.AddHandler(Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((sender, e) => {
            if (sender is TextBox { DataContext: Row row }) row.EndMemoEdit();
        }));
        _grid.Columns.Add(new DataGridTemplateColumn {
            Header = "✎ 수정 메모", MinWidth = 150, Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            SortMemberPath = nameof(Row.MemoText),
            CellTemplate = new DataTemplate { VisualTree = memoFactory }
        });
        // 수정 가능 열은 편집 배경·테두리, 자동 열(Room)은 읽기 전용 배경.
        foreach (var col in _grid.Columns) {
            var style = new Style(typeof(DataGridCell), (Style)FindResource(typeof(DataGridCell)));
            style.Setters.Add(new Setter(Control.BackgroundProperty,
                new DynamicResourceExtension(col.IsReadOnly ? "DimensionReadOnly" : "DimensionEditable")));
            if (!col.IsReadOnly) {
                style.Setters.Add(new Setter(Control.BorderBrushProperty,
                    new DynamicResourceExtension("DimensionInputBorder")));
                style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
                style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2, 1, 2, 1)));
            }
            if (col.IsReadOnly)
                style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,
                    new Binding("TargetReason") { Mode=BindingMode.OneWay }));
            col.CellStyle = style;
        }
        // Stretches the last (memo) column to the space left after the other columns, borders and
        // any vertical scrollbar, with at least 150. For example, width 1200, borders 1+1,
        // scrollbar 17 and other columns 664 give 516. The 0.5 tolerance stops the width change
        // from triggering endless layout passes.
        _grid.LayoutUpdated += (_, _) => {
            if (_grid.ActualWidth <= 0) return;
            var scroll = FindScrollViewer(_grid);
            var vertical = (scroll?.ComputedVerticalScrollBarVisibility ?? Visibility.Collapsed)
                == Visibility.Visible ? SystemParameters.VerticalScrollBarWidth : 0;
            double fill = Math.Max(150, _grid.ActualWidth - _grid.BorderThickness.Left
                - _grid.BorderThickness.Right - vertical
                - _grid.Columns.Take(_grid.Columns.Count - 1).Sum(c => c.ActualWidth));
            var last = _grid.Columns[_grid.Columns.Count - 1];
            if (Math.Abs(last.ActualWidth - fill) <= 0.5) return;
            last.Width = new DataGridLength(fill);
        };
        // 선택한 행의 수치만 자동값으로 복원한다.
        var resetSelected = new Button { Content = "선택값 자동으로 복원", MinWidth = 150, Padding = new Thickness(12, 6, 12, 6) };
        DockPanel.SetDock(resetSelected, Dock.Left);
        footerRow.Children.Add(resetSelected);
        // Falls back to the current row when nothing is selected. Open edits are cancelled first
        // so uncommitted text cannot be written back over the reset. Only the three numeric cells
        // are reset; targets and the memo are kept.
        resetSelected.Click += (_, _) => {
            var rows = _grid.SelectedItems.OfType<Row>()
                .Concat(_grid.SelectedCells.Select(c => c.Item).OfType<Row>())
                .Distinct().ToList();
            if (rows.Count == 0 && _grid.CurrentItem is Row currentRow) rows.Add(currentRow);
            _grid.CancelEdit(DataGridEditingUnit.Cell);
            _grid.CancelEdit(DataGridEditingUnit.Row);
            foreach (Row row in rows) { row.Height.Reset(); row.Daylight.Reset(); row.Ventilation.Reset(); }
            status.Text = rows.Count == 0 ? "복원할 셀을 선택하세요."
                : $"{rows.Count}개 실의 수치를 자동값으로 복원했습니다. 반영 후 저장하세요.";
        };
        var openingInputs = new StackPanel { Orientation = Orientation.Horizontal, Margin=new Thickness(100,0,0,0), VerticalAlignment=VerticalAlignment.Center };
        DockPanel.SetDock(openingInputs, Dock.Left); footerRow.Children.Add(openingInputs);
        openingInputs.Children.Add(new TextBlock { Text = "임의 개폐율 = ", VerticalAlignment = VerticalAlignment.Center });
        _openingPercent = new TextBox {
            Text = _defaultOpenablePercent.ToString("0.####",
                System.Globalization.CultureInfo.InvariantCulture),
            Width = 64,
            Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.White,
            Foreground = new SolidColorBrush(Color.FromRgb(0, 120, 215)),
            BorderThickness = new Thickness(1),
            ToolTip = "0~100%. 상세 개방 정보가 없는 개폐 가능 창에 적용합니다."
        };
        _openingPercent.SetResourceReference(Control.BorderBrushProperty,
            "DimensionInputBorder");
        openingInputs.Children.Add(_openingPercent);
        openingInputs.Children.Add(new TextBlock { Text = " %", VerticalAlignment = VerticalAlignment.Center });
        // A valid value restores the themed border. ClearValue is needed because the red brush
        // assignment replaced the resource reference.
        _openingPercent.TextChanged += (_, _) => {
            if (TryUpdateOpeningPercent()) {
                _openingPercent.ClearValue(Control.BorderBrushProperty);
                _openingPercent.SetResourceReference(Control.BorderBrushProperty,
                    "DimensionInputBorder");
            }
            else _openingPercent.BorderBrush = Brushes.Red;
        };
    }
    /// <summary>
    /// Accepts invariant-culture numbers from 0 to 100 inclusive. An unchanged value returns true
    /// without recalculating; a new value, such as "30" after 25, recalculates ventilation for
    /// every row.
    /// </summary>
    private bool TryUpdateOpeningPercent() {
        if (!double.TryParse(_openingPercent.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double value) || !UnitConverter.IsFinite(value) || value is < 0 or > 100) return false;
        if (value == _defaultOpenablePercent) return true;
        _defaultOpenablePercent = value; RefreshVentilation(); return true;
    }

    /// <summary>
    /// Builds the ventilation note from a base phrase (assumed default ratio, model opening data,
    /// or a missing-window explanation), then prefixes counts. Panels explicitly typed by the user
    /// go first, and unresolved panels are placed in front of those. Given a value, the area is
    /// added, so a 0.05 ratio in a 20㎡ room ends "1㎡ ÷ 20㎡".
    /// </summary>
    private string VentilationNote(RoomInfo room, Measurement? vent, IReadOnlyDictionary<string,bool>? choices) {
        string note = vent != null && vent.Evidence?.ToString().Contains("ProjectDefaultOpeningRatio") == true
            ? $"개방률 {_defaultOpenablePercent:0.####}% 가정 포함"
            : vent != null ? "개방 정보·고정창 분류로 계산"
            : RoomLegalAutomatic.MissingWindowNote(_model, room, "room.legal_ventilation_ratio", _defaultOpenablePercent, choices);
        // Counts only panel evidence entries whose user-type flag is a real boolean.
        int explicitOpen = vent?.Evidence?["panel_opening_areas"]?.Count(t =>
            t["evidence"]?["user_type_openable"]?.Type == JTokenType.Boolean) ?? 0;
        if (explicitOpen > 0) note = $"사용자 유형 지정 {explicitOpen}개 · " + note;
        int unresolved = vent?.Evidence?["unresolved_panel_keys"]?.Count() ?? 0;
        if (unresolved > 0) note = $"부분 합계 · 미확인 패널 {unresolved}개 · " + note;
        if (vent != null && vent.Value != null) note += $" · {vent.Value.Value * room.Area:0.##}㎡ ÷ {room.Area:0.##}㎡";
        return note;
    }

    /// <summary>
    /// Recalculates automatic ventilation for all rows with the current percent and panel choices.
    /// Manual values stay, and a missing measurement leaves the automatic value empty. Each row
    /// finds its room again through the stored room key.
    /// </summary>
    private void RefreshVentilation() {
        var choices = PanelChoices();
        foreach (var row in Rows) {
            var room = _model.Rooms.First(r => r.Key.ToString() == row.Input.RoomKey);
            var vent = RoomLegalAutomatic.Calculate(_model, room, "room.legal_ventilation_ratio",
                _defaultOpenablePercent, choices);
            row.Ventilation.UpdateAutomatic(vent?.Value * 100,
                VentilationNote(room, vent, choices));
        }
    }

    /// <summary>
    /// BuildConfiguration throws on invalid input, in which case the save callback is never
    /// invoked.
    /// </summary>
    internal void ApplyConfiguration() {
        BuildConfiguration();
        _saveOpeningPercent?.Invoke(_defaultOpenablePercent);
    }

    /// <summary>
    /// The order matters. The percent is validated first, then pending grid edits are committed so
    /// typed text reaches the cells before being read. Both grids must commit, or an error is
    /// raised. Only panel groups with an explicit choice are saved.
    /// </summary>
    internal RoomLegalInputConfiguration BuildConfiguration() {
        if (!TryUpdateOpeningPercent())
            throw new InvalidOperationException("임의 개폐율은 0~100 사이의 숫자로 입력하세요.");
        if (!_grid.CommitEdit(DataGridEditingUnit.Cell, true)
            || !_grid.CommitEdit(DataGridEditingUnit.Row, true))
            throw new InvalidOperationException("입력 형식을 확인하세요.");
        if (_panelGrid != null && (!_panelGrid.CommitEdit(DataGridEditingUnit.Cell, true)
            || !_panelGrid.CommitEdit(DataGridEditingUnit.Row, true)))
            throw new InvalidOperationException("커튼월 개폐 지정을 확인하세요.");
        RoomLegalInputConfiguration config = new() {
            DocumentId = _model.Project.DocumentId, Phase = _model.Project.Phase,
            Fingerprint = RoomLegalInputConfiguration.ComputeFingerprint(_model),
            Reviewer = Environment.UserName, SavedAtUtc = DateTime.UtcNow,
            DefaultOpenablePercent = _defaultOpenablePercent,
            PanelOpenings = PanelTypes.Where(r => r.IsOpenable.HasValue)
                .Select(r => r.Group.Choice(r.IsOpenable!.Value, Environment.UserName)).ToList()
        };
        foreach (var row in Rows) {
            try {
                // 기존 저장값으로 시작해 사용자가 수정한 필드만 갱신한다.
                // 단지 항목을 새로 보여줬다는 이유로 모델링 후에 판단 경계를 통째로 덮어쓰지 않는다.
                RoomLegalInput saved = ProfileEditorService.Copy(row.Input);
                if (row.Habitable.IsModified) {
                    saved.IsHabitable = row.Habitable.Value;
                    saved.TargetSources["habitable"] = "사용자 선택";
                }
                if (row.DaylightTarget.IsModified) {
                    saved.IsDaylightRequired = row.DaylightTarget.Value;
                    saved.TargetSources["daylight"] = "사용자 선택";
                }
                if (row.VentilationTarget.IsModified) {
                    saved.IsVentilationRequired = row.VentilationTarget.Value;
                    saved.TargetSources["ventilation"] = "사용자 선택";
                }
                // Unmodified cells store null, so a value that the user reset to automatic is also
                // cleared from the saved input.
                saved.CeilingHeight = row.Height.ManualValue();
                saved.DaylightPercent = row.Daylight.ManualValue();
                saved.VentilationPercent = row.Ventilation.ManualValue();
                saved.Confirmed = true;
                // A room-level validation message is rethrown with the room label so the status
                // text names the room.
                if (saved.Error() is { } error) throw new InvalidOperationException(error);
                config.Rooms.Add(saved);
            }
            catch (Exception ex) { throw new InvalidOperationException(row.Room + ": " + ex.Message); }
        }
        // Carries over the earlier history and adds the previous configuration as a revision. With
        // no previous configuration, History keeps its default.
        if (_previous != null) {
            config.History = ProfileEditorService.Copy(_previous.History);
            config.History.Add(new RoomLegalRevision { SavedAtUtc = _previous.SavedAtUtc, Reviewer = _previous.Reviewer, Fingerprint = _previous.Fingerprint, Rooms = ProfileEditorService.Copy(_previous.Rooms), PanelOpenings = ProfileEditorService.Copy(_previous.PanelOpenings) });
        }
        Configuration = config; return config;
    }
    /// <summary>
    /// Only the second tuple item, the numeric cell path, is used. Text turns blue for user values,
    /// and the background turns orange for saved values that need review, overriding the white
    /// base.
    /// </summary>
    private Style CellStyle(Type type, (string,string,string) pair) {
        var result = new Style(type);
        if (type==typeof(TextBox)) result.BasedOn=(Style)FindResource(typeof(TextBox));
        result.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
        result.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
        var modified = new DataTrigger { Binding = new Binding(pair.Item2 + ".IsModified"), Value = true };
        modified.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0, 120, 215))));
        result.Triggers.Add(modified);
        var review = new DataTrigger { Binding = new Binding(pair.Item2 + ".NeedsReview"), Value = true };
        review.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(255, 191, 128))));
        result.Triggers.Add(review);
        return result;
    }
    /// <summary>
    /// Depth-first search of the visual tree that returns the first ScrollViewer found. It returns
    /// null before the grid's template has been applied, and the caller then treats the scrollbar
    /// as hidden.
    /// </summary>
    internal static ScrollViewer? FindScrollViewer(DependencyObject parent) {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++) {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer viewer) return viewer;
            var found = FindScrollViewer(child);
            if (found != null) return found;
        }
        return null;
    }
}
