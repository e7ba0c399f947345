/*
 * Collects reviewer-confirmed inputs for a model check and turns them into a
 * ReviewInputConfiguration. The constructor seeds rows from the extracted model: two coverage rows
 * per room, and one stair row per reference from StairFloorGraph. It restores a previous
 * configuration only when that configuration's Apply accepts a copy of the model, then builds four
 * tabs whose DataGrids bind to the observable collections. BuildConfiguration first commits every
 * registered grid and then validates each collection. It stamps the shared evidence text onto each
 * stored item and sets Configuration only after a final Apply passes. The save button calls it and
 * shows any error in the status line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Rules;
using Newtonsoft.Json;

namespace BIMChecker.Revit.UI
{
    // The evidence window: one place the reviewer confirms the inputs before
    // checking: device-to-room service relations, each room's own
    // sprinkler/detector coverage, site area ratios, completeness, and the
    // stair-traversal evidence.
    internal sealed class ReviewInputsWindow : Window
    {
        /// <summary>
        /// Key/label pair for combo-box columns: the grid stores Key in the bound property through
        /// SelectedValuePath and shows Label.
        /// </summary>
        public sealed class Choice
        {
            public string Key { get; set; } = "";
            public string Label { get; set; } = "";
        }

        /// <summary>
        /// One device-to-room pair. Empty strings mark an unused row, which BuildConfiguration
        /// skips only when both keys are empty.
        /// </summary>
        public sealed class ServiceRow
        {
            public string DeviceKey { get; set; } = "";
            public string RoomKey { get; set; } = "";
        }

        /// <summary>
        /// Coverage rows are fixed, one per room and kind. Complete is the only value the reviewer
        /// edits.
        /// </summary>
        public sealed class CoverageRow
        {
            public string RoomKey { get; set; } = "";
            public string Room { get; set; } = "";
            public string Kind { get; set; } = "";
            /// <summary>
            /// Any Kind other than "sprinkler" shows the detector label.
            /// </summary>
            public string KindLabel => Kind == "sprinkler" ? "스프링클러" : "감지기";
            public bool Complete { get; set; }
        }

        /// <summary>
        /// Nullable areas let an empty cell count as missing. A row with all three fields empty is
        /// ignored when the configuration is built.
        /// </summary>
        public sealed class RatioRow
        {
            public string Site { get; set; } = "";
            public double? EligibleArea { get; set; }
            public double? SiteArea { get; set; }
        }

        /// <summary>
        /// State holds one of the keys "Unknown", "Confirmed" or "Blocked" offered by the stair
        /// combo column. A new row starts as Unknown.
        /// </summary>
        public sealed class StairRow
        {
            public string StairKey { get; set; } = "";
            public string Levels { get; set; } = "";
            public string State { get; set; } = "Unknown";
        }

        /// <summary>
        /// BuildConfiguration reads these collections, not the grids, so pending grid edits must be
        /// committed before they are read.
        /// </summary>
        internal readonly ObservableCollection<StairRow> StairTraversals = new ObservableCollection<StairRow>();
        internal readonly ObservableCollection<ServiceRow> Services = new ObservableCollection<ServiceRow>();
        internal readonly ObservableCollection<CoverageRow> Coverage = new ObservableCollection<CoverageRow>();
        internal readonly ObservableCollection<RatioRow> Ratios = new ObservableCollection<RatioRow>();
        internal readonly ObservableCollection<CompletenessEntry> Completeness = new ObservableCollection<CompletenessEntry>();
        /// <summary>
        /// Its trimmed text becomes the Evidence of every relation, coverage, stair review,
        /// completeness entry and ratio operand that is saved.
        /// </summary>
        internal readonly TextBox Evidence = new TextBox { MinHeight = 45, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        internal readonly CheckBox Confirmed = new CheckBox { Content = "담당 관계·산정 범위·모델링 완료 상태를 근거 자료로 확인했습니다." };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Every grid made by GridFor is registered here so BuildConfiguration can commit all of
        /// them.
        /// </summary>
        private readonly List<DataGrid> _grids = new();
        private readonly ExtractModel _model;
        /// <summary>
        /// Stays null until BuildConfiguration succeeds.
        /// </summary>
        public ReviewInputConfiguration Configuration { get; private set; }

        public ReviewInputsWindow(ExtractModel model, ReviewInputConfiguration previous)
        {
            _model = model;
            Title = "검토 근거 입력";
            Width = 1050; Height = 720;
            // Stair rows are created before the restore step so saved states can be matched to
            // them by StairKey.
            foreach (var flow in StairFloorGraph.Build(model).References)
                StairTraversals.Add(new StairRow { StairKey = flow.StairKey, Levels = flow.BaseLevelKey + " → " + flow.TopLevelKey });
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            EditorWindowTheme.Apply(this);
            // Two rows per room, so a model with 3 rooms gives 6 coverage rows.
            foreach (var room in model.Rooms)
                foreach (var kind in new[] { "sprinkler", "detector" })
                    Coverage.Add(new CoverageRow { RoomKey = room.Key.ToString(), Room = room.Level + " · " + room.Number + " " + room.Name, Kind = kind });
            // The restore step depends on this Apply call. When previous is null or Apply returns
            // false, nothing is restored and every tab starts blank or Unknown.
            if (previous != null && previous.Apply(ProfileEditorService.Copy(model)))
            {
                foreach (var service in previous.Services.Relations)
                    Services.Add(new ServiceRow { DeviceKey = service.DeviceKey, RoomKey = service.RoomKey });
                foreach (var row in Coverage)
                    row.Complete = previous.Services.Coverage.Any(c => c.RoomKey == row.RoomKey && c.Kind == row.Kind && c.Complete);
                // Only site-scoped ratios are shown. The site ID is the unescaped last '/' segment
                // of the scope key, so a key ending in A%201 shows as "A 1". BuildConfiguration
                // rebuilds the key from this ID.
                foreach (var ratio in previous.Ratios.Where(r => r.ScopeKind == "site"))
                    Ratios.Add(new RatioRow
                    {
                        Site = Uri.UnescapeDataString(ratio.ScopeKey.Split('/').Last()),
                        EligibleArea = ratio.Numerator?.Value,
                        SiteArea = ratio.Denominator?.Value
                    });
                Evidence.Text = previous.Evidence;
                foreach (var entry in previous.Completeness)
                    Completeness.Add(ProfileEditorService.Copy(entry));
                // Each stair's saved review is matched by StairKey, not by row
                // position.
                foreach (var row in StairTraversals)
                {
                    // SingleOrDefault throws if two saved reviews share a StairKey. Stairs with no
                    // saved review keep State Unknown.
                    var saved = previous.StairTraversals.SingleOrDefault(r => r.StairKey == row.StairKey);
                    if (saved != null) row.State = saved.Traversable ? "Confirmed" : "Blocked";
                }
            }
            // Docked children are added before the TabControl, so the tabs, added last, fill the
            // remaining space.
            var root = new DockPanel { Margin = new Thickness(16) };
            Content = root;
            var instructions = new TextBlock
            {
                Text = "설비가 놓인 ROOM과 실제 담당 ROOM은 다를 수 있습니다. 담당 관계를 행으로 추가하고, 각 실의 해당 설비 누락이 없는 경우만 ‘확인’을 선택하세요. 면적비율은 용적률 산정용 면적과 같은 대지의 면적을 m²로 입력합니다.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            DockPanel.SetDock(instructions, Dock.Top);
            root.Children.Add(instructions);
            var bottom = new StackPanel();
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            bottom.Children.Add(new TextBlock { Text = "근거 자료 (도면 번호·산정표·확인 내용)", Margin = new Thickness(0, 10, 0, 4) });
            bottom.Children.Add(Evidence);
            bottom.Children.Add(Confirmed);
            bottom.Children.Add(_status);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var save = new Button { Content = "설정에 반영", Margin = new Thickness(6), Padding = new Thickness(12, 6, 12, 6) };
            // Invalid input throws out of BuildConfiguration. The message appears in the status
            // line and the window stays open. DialogResult is set only when the window is visible;
            // otherwise the result is available only through Configuration.
            save.Click += (_, _) =>
            {
                try { BuildConfiguration(); if (IsVisible) DialogResult = true; }
                catch (Exception ex) { _status.Text = ex.Message; }
            };
            actions.Children.Add(save);
            var cancel = new Button { Content = "취소", IsCancel = true, Margin = new Thickness(6), Padding = new Thickness(12, 6, 12, 6) };
            // Closing this way leaves Configuration unset. IsCancel also maps the Escape key to
            // this button.
            cancel.Click += (_, _) => Close();
            actions.Children.Add(cancel);
            bottom.Children.Add(actions);
            var tabs = new TabControl();
            root.Children.Add(tabs);
            var relationship = new Grid();
            // Two equal star rows: the service-relation grid sits in row 0 and the coverage grid
            // in row 1.
            relationship.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            relationship.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var services = GridFor(Services, true);
            relationship.Children.Add(services);
            var roomChoices = model.Rooms.Select(r => new Choice { Key = r.Key.ToString(), Label = r.Level + " · " + r.Number + " " + r.Name + " · " + r.Key }).ToList();
            // Only sprinkler and detector devices are offered, the same filter BuildConfiguration
            // uses to validate each relation.
            var deviceChoices = model.Devices.Where(d => d.Kind == "sprinkler" || d.Kind == "detector").Select(d => new Choice { Key = d.Key.ToString(), Label = d.Kind + " · " + d.Name + " · " + d.Key }).ToList();
            services.Columns.Add(Choices("설비", "DeviceKey", deviceChoices));
            services.Columns.Add(Choices("담당 ROOM", "RoomKey", roomChoices));
            var coverage = GridFor(Coverage, false);
            Grid.SetRow(coverage, 1);
            relationship.Children.Add(coverage);
            coverage.Columns.Add(Text("ROOM", nameof(CoverageRow.Room), true));
            coverage.Columns.Add(Text("종류", nameof(CoverageRow.KindLabel), true));
            // The coverage grid cannot add or delete rows, so only this checkbox changes per row.
            coverage.Columns.Add(new DataGridCheckBoxColumn { Header = "모델·담당 관계 누락 없음(확인)", Binding = new Binding(nameof(CoverageRow.Complete)), MinWidth = 280, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            tabs.Items.Add(new TabItem { Header = "실별 설비 담당", Content = relationship });
            var ratios = GridFor(Ratios, true);
            ratios.Columns.Add(Text("대지 구분 ID", nameof(RatioRow.Site), false));
            ratios.Columns.Add(Text("용적률 산정용 면적 m²", nameof(RatioRow.EligibleArea), false));
            ratios.Columns.Add(Text("대지면적 m²", nameof(RatioRow.SiteArea), false));
            tabs.Items.Add(new TabItem { Header = "대지별 면적비율", Content = ratios });
            var complete = new DockPanel();
            var helpText = new TextBlock { Text = "동·층 범위는 ROOM 동·층·세대 설정에서 먼저 확인하세요. 공종별 선언은 공통 완료 확인보다 우선합니다. 관계가 없는 요소는 완료 선언만으로 범위에 자동 배정되지 않습니다.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
            DockPanel.SetDock(helpText, Dock.Top);
            complete.Children.Add(helpText);
            var completeStateGrid = GridFor(Completeness, true);
            complete.Children.Add(completeStateGrid);
            var scopes = new List<Choice> { new Choice { Key = "project", Label = "프로젝트 전체" } };
            // The scope choices are "project" plus each confirmed spatial scope, keyed by
            // ScopeResolver.Key so the keys match the format used for site ratios.
            scopes.AddRange(model.Spatial.Scopes.Where(s => s.Confirmed).Select(s => new Choice { Key = ScopeResolver.Key(model.Project.DocumentId, s.Kind, s.Id), Label = s.Kind + " · " + s.Name + " · " + s.Id }));
            foreach (var column in new[] { Choices("범위", nameof(CompletenessEntry.ScopeKey), scopes), Choices("공종", nameof(CompletenessEntry.Domain), BIMChecker.Core.Rules.ProjectContext.DomainList.Select(d => new Choice { Key = d.Item1, Label = d.Item2 }).ToList()), Choices("요소 분류", nameof(CompletenessEntry.Category), new[] { ("Rooms", "ROOM"), ("Doors", "문"), ("Windows", "창"), ("Walls", "벽"), ("Stairs", "계단"), ("Railings", "난간"), ("Parking", "주차"), ("Sprinklers", "스프링클러"), ("FireAlarmDevices", "감지기"), ("GenericModel", "일반 모델") }.Select(p => new Choice { Key = p.Item1, Label = p.Item2 }).ToList()) })
            {
                // Narrows these three combo columns from the 330 set in Choices so the four
                // completeness columns fit side by side.
                column.MinWidth = 180;
                completeStateGrid.Columns.Add(column);
            }
            // The combo binds CompletenessState values directly through the anonymous Key
            // property, so State is stored without any string conversion.
            completeStateGrid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = "완료 상태",
                ItemsSource = new[] { new { Key = CompletenessState.Unknown, Label = "미확인" }, new { Key = CompletenessState.Incomplete, Label = "미완료" }, new { Key = CompletenessState.Complete, Label = "완료 확인" } },
                DisplayMemberPath = "Label",
                SelectedValuePath = "Key",
                SelectedValueBinding = new Binding(nameof(CompletenessEntry.State)),
                MinWidth = 150,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            tabs.Items.Add(new TabItem { Header = "범위·공종별 완료", Content = complete });
            var stairs = new DockPanel();
            var stairHelp = new TextBlock { Text = "계단의 실제 통행을 근거 자료로 확인한 경우만 상태를 지정하세요. 층 참조 연결은 독립 피난계단 수나 피난 경로 적합성을 확정하지 않습니다. 원본 층 참조가 없거나 추출 오류가 있는 계단은 이 목록에서 제외됩니다.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
            DockPanel.SetDock(stairHelp, Dock.Top);
            stairs.Children.Add(stairHelp);
            var stairGrid = GridFor(StairTraversals, false);
            stairs.Children.Add(stairGrid);
            stairGrid.Columns.Add(Text("계단 식별키", nameof(StairRow.StairKey), true));
            stairGrid.Columns.Add(Text("원본 시작층 → 끝층", nameof(StairRow.Levels), true));
            // Writes the chosen string key into StairRow.State. BuildConfiguration rejects any
            // value other than these three keys.
            stairGrid.Columns.Add(Choices("통행 확인", nameof(StairRow.State), new List<Choice>
            {
                new Choice { Key = "Unknown", Label = "미확인" },
                new Choice { Key = "Confirmed", Label = "통행 확인" },
                new Choice { Key = "Blocked", Label = "통행 불가 확인" }
            }));
            tabs.Items.Add(new TabItem { Header = "계단 통행 확인", Content = stairs });
            // Warns that only the restored inputs are carried over and that the reviewer must
            // confirm them again before saving.
            if (previous != null) _status.Text = "현재 모델과 일치하는 저장 입력만 복원합니다. 새 반영에는 다시 확인이 필요합니다.";
        }

        /// <summary>
        /// editableRows controls adding and deleting rows. Coverage and stairs pass false because
        /// their rows come from the model. The grid is also registered in _grids.
        /// </summary>
        private DataGrid GridFor(object rows, bool editableRows)
        {
            var grid = new DataGrid
            {
                ItemsSource = (System.Collections.IEnumerable)rows, AutoGenerateColumns = false, CanUserAddRows = editableRows,
                CanUserDeleteRows = editableRows, Margin = new Thickness(0, 4, 0, 4)
            };
            _grids.Add(grid);
            return grid;
        }

        /// <summary>
        /// The PropertyChanged trigger pushes each keystroke to the row. An exception from the
        /// update shows as a cell validation error, and BuildConfiguration later reports it through
        /// a failed commit.
        /// </summary>
        private static DataGridTextColumn Text(string title, string path, bool readOnly) =>
            new DataGridTextColumn
            {
                Header = title, IsReadOnly = readOnly,
                Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, ValidatesOnExceptions = true },
                MinWidth = 210, Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            };

        /// <summary>
        /// A combo column that writes the chosen Choice.Key into the property named by path. Its
        /// width defaults to 330 unless the caller overrides it.
        /// </summary>
        private static DataGridComboBoxColumn Choices(string title, string path, List<Choice> choices) =>
            new()
            {
                Header = title, ItemsSource = choices, DisplayMemberPath = nameof(Choice.Label),
                SelectedValuePath = nameof(Choice.Key), SelectedValueBinding = new Binding(path),
                MinWidth = 330, Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            };

        internal ReviewInputConfiguration BuildConfiguration()
        {
            // The cell edit is committed before the row edit in each grid. If either commit
            // returns false, as with an invalid cell, building stops with a format error.
            foreach (var grid in _grids)
                if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true))
                    throw new InvalidOperationException("입력 형식을 확인하세요.");
            // The confirmation checkbox and non-blank evidence are required before any rows are
            // read.
            if (Confirmed.IsChecked != true || string.IsNullOrWhiteSpace(Evidence.Text))
                throw new InvalidOperationException("근거 자료와 확인 체크가 필요합니다.");
            // The document ID, phase and model fingerprint tie the saved inputs to the model that
            // was open when they were confirmed.
            var config = new ReviewInputConfiguration
            {
                DocumentId = _model.Project.DocumentId,
                Phase = _model.Project.Phase,
                Fingerprint = ReviewInputConfiguration.ComputeFingerprint(_model),
                Evidence = Evidence.Text.Trim(),
                ConfirmedAtUtc = DateTime.UtcNow
            };
            // A half-filled row fails here. Both keys must name an existing sprinkler or detector
            // device and an existing room. One device may serve several rooms, but the same pair
            // twice is rejected.
            foreach (var row in Services)
                if (!string.IsNullOrEmpty(row.DeviceKey) || !string.IsNullOrEmpty(row.RoomKey))
                {
                    if (!_model.Devices.Any(d => d.Key.ToString() == row.DeviceKey && (d.Kind == "sprinkler" || d.Kind == "detector")) || !_model.Rooms.Any(r => r.Key.ToString() == row.RoomKey))
                        throw new InvalidOperationException("설비와 담당 ROOM을 모두 선택하세요.");
                    if (config.Services.Relations.Any(r => r.DeviceKey == row.DeviceKey && r.RoomKey == row.RoomKey))
                        throw new InvalidOperationException("같은 설비·ROOM 관계가 중복됐습니다.");
                    config.Services.Relations.Add(new DeviceServiceRelation { DeviceKey = row.DeviceKey, RoomKey = row.RoomKey, Confirmed = true, Evidence = config.Evidence });
                }
            // Only checked rows are saved. An unchecked row simply produces no coverage entry.
            foreach (var row in Coverage.Where(r => r.Complete))
                config.Services.Coverage.Add(new DeviceServiceCoverage { RoomKey = row.RoomKey, Kind = row.Kind, Complete = true, Evidence = config.Evidence });
            // Stores the model's spatial data as JSON.
            config.ScopeFingerprint = JsonConvert.SerializeObject(_model.Spatial);
            foreach (var row in StairTraversals)
            {
                // Unknown stairs are left out. Confirmed becomes Traversable true and Blocked
                // becomes false.
                if (row.State == "Unknown") continue;
                if (row.State != "Confirmed" && row.State != "Blocked")
                    throw new InvalidOperationException("계단 통행 상태를 확인하세요.");
                config.StairTraversals.Add(new StairTraversalReview
                {
                    StairKey = row.StairKey,
                    Traversable = row.State == "Confirmed",
                    Evidence = config.Evidence
                });
            }
            // An entry is kept when Category or Domain is set. A row with only a ScopeKey or State
            // is dropped. The copy is stamped with the evidence text and the "review_inputs"
            // source.
            foreach (var entry in Completeness)
                if (!string.IsNullOrWhiteSpace(entry.Category) || !string.IsNullOrWhiteSpace(entry.Domain))
                {
                    var copy = ProfileEditorService.Copy(entry);
                    copy.Evidence = config.Evidence;
                    copy.Source = "review_inputs";
                    config.Completeness.Add(copy);
                }
            foreach (var ratio in Ratios)
            {
                // A fully blank row is skipped. Otherwise the site ID and both areas are required,
                // the areas must be finite, the eligible area must be at least 0 and the site area
                // must be above 0. For example, 0 and 500 pass, while 120 and 0 fail.
                if (string.IsNullOrWhiteSpace(ratio.Site) && ratio.EligibleArea == null && ratio.SiteArea == null)
                    continue;
                if (string.IsNullOrWhiteSpace(ratio.Site) || ratio.EligibleArea == null || ratio.SiteArea == null || !UnitConverter.IsFinite(ratio.EligibleArea.Value) || !UnitConverter.IsFinite(ratio.SiteArea.Value) || ratio.EligibleArea < 0 || ratio.SiteArea <= 0)
                    throw new InvalidOperationException("대지 ID, 0 이상 산정면적, 0보다 큰 대지면적을 입력하세요.");
                // The key uses the trimmed ID, so " A" and "A" give the same key and trigger the
                // duplicate error.
                var key = ScopeResolver.Key(_model.Project.DocumentId, "site", ratio.Site.Trim());
                if (config.Ratios.Any(r => r.ScopeKey == key)) throw new InvalidOperationException("대지 ID가 중복됐습니다.");
                // Both operands share the site key, the evidence, Validated quality and the
                // model's snapshot ID. They differ only in value and convention.
                config.Ratios.Add(new ScopedRatioInput
                {
                    MeasureId = "building.floor_area_ratio",
                    ScopeKind = "site",
                    ScopeKey = key,
                    Numerator = new RatioOperand { Value = ratio.EligibleArea.Value, ScopeKey = key, Convention = "floor_area_ratio_eligible_area", Evidence = config.Evidence, Quality = MeasurementQuality.Validated, SnapshotId = _model.SnapshotId },
                    Denominator = new RatioOperand { Value = ratio.SiteArea.Value, ScopeKey = key, Convention = "site_area", Evidence = config.Evidence, Quality = MeasurementQuality.Validated, SnapshotId = _model.SnapshotId }
                });
            }
            // The finished configuration must also pass Apply on a copy of the model. If it fails,
            // Configuration keeps its earlier value.
            if (!config.Apply(ProfileEditorService.Copy(_model)))
                throw new InvalidOperationException("범위·공종·요소 분류의 누락 또는 중복을 확인하세요.");
            // Set only after every check above has passed.
            Configuration = config;
            return config;
        }
    }
}
