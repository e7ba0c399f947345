/*
 * Shows the per-element dimensions and condition answers of an extracted model in an editable WPF
 * grid and turns the user's overrides into a list of DimensionInput records plus a change history.
 * The constructor builds one Row per element and measure, seeds it from the matching earlier
 * input, and flags it for review when the element's fingerprint has changed since that input was
 * saved. Row property-change events drive the highlight triggers, the filter and the status
 * column. The apply button calls BuildInputs, which commits pending edits, validates and merges
 * the overrides, and logs the differences; Inputs and History are set only there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;
namespace BIMChecker.Revit.UI;
/// <summary>
/// Modal editor; the caller passes in the earlier inputs and history, and this window works on its
/// own copies of them.
/// </summary>
internal sealed class DimensionInputsWindow:Window
{
    /// <summary>
    /// Binding model for one grid line. UserValue holds the text shown in the value cell, and it
    /// falls back to Automatic whenever no override is in effect.
    /// </summary>
    public sealed class Row:INotifyPropertyChanged
    { public string Element{get;set;}=""; public string Item{get;set;}=""; public string Unit{get;set;}=""; public bool IsCondition=>ConditionInputs.IsBoolean(Measure); public string UnitDisplay=>IsCondition?"조건":Unit; public string Automatic{get;set;}=""; public double? AutomaticValue{get;set;} public string Source{get;set;}=""; private string _value="";
        /// <summary>
        /// _modified marks a user override; _needsReview marks an override whose stored fingerprint
        /// no longer matches the element.
        /// </summary>
        private bool _modified,_needsReview; public bool IsModified=>_modified;
        /// <summary>
        /// Shows the override state when there is one, otherwise the origin text of the automatic
        /// value.
        /// </summary>
        public string ValueSource=>IsModified?(NeedsReview?"모델 변경 · 재확인 필요":"사용자 수정"):Source;
        /// <summary>
        /// Blank text, or "미확인" on a condition row, clears the override: the cell goes back to the
        /// Automatic text and the review flag is dropped. For example, picking "미확인" in a condition
        /// combo leaves IsModified false and shows the automatic answer again.
        /// </summary>
        public string UserValue{get=>_value;set{if(_value==value)return;_modified=!string.IsNullOrWhiteSpace(value)&&(!IsCondition||value!="미확인");_value=_modified?value:Automatic;if(!_modified)NeedsReview=false;Changed("UserValue");Changed("IsModified");Changed("ValueSource");}}
        /// <summary>
        /// Used once at load without raising events. A non-null stored value counts as an override,
        /// and it needs review only when current is false.
        /// </summary>
        public void Initialize(string? userValue,bool current){_modified=userValue!=null;_value=userValue??Automatic;_needsReview=_modified&&!current;}
        /// <summary>
        /// Drops the override and the review flag, and raises events so the cell and its highlight
        /// update.
        /// </summary>
        public void Reset(){_modified=false;_value=Automatic;NeedsReview=false;Changed("UserValue");Changed("IsModified");Changed("ValueSource");}
        public event PropertyChangedEventHandler? PropertyChanged; private void Changed(string name)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
        /// <summary>
        /// BuildInputs sets this to false on every row once the values are applied.
        /// </summary>
        public bool NeedsReview{get=>_needsReview;set{_needsReview=value;Changed("NeedsReview");Changed("ValueSource");}}
        public string Evidence{get;set;}=""; public string Key{get;set;}=""; public string Measure{get;set;}=""; public string Fingerprint{get;set;}="";
    }
    /// <summary>
    /// _previous and _history are private copies used as the baseline in BuildInputs; _preserved
    /// keeps earlier inputs that no row shows.
    /// </summary>
    internal ObservableCollection<Row> Rows{get;}=new(); public List<DimensionInput> Inputs{get;private set;} public List<DimensionChange> History{get;private set;}=new(); private readonly List<DimensionInput> _previous; private readonly List<DimensionChange> _history; private readonly DataGrid _grid; private readonly List<DimensionInput> _preserved;
    public DimensionInputsWindow(ExtractModel model,List<DimensionInput> previous,List<DimensionChange>? history=null)
    {
        // Copying first means edits and history merging never touch the caller's lists.
        _previous=ProfileEditorService.Copy(previous); _history=ProfileEditorService.Copy(history??new()); Title="요소 치수 · 사용자 입력 우선"; Width=1200; Height=740; WindowStartupLocation=WindowStartupLocation.CenterOwner; EditorWindowTheme.Apply(this); var root=new DockPanel{Margin=new Thickness(16)}; root.SetResourceReference(Panel.BackgroundProperty,"BackgroundColor"); Content=root;
        var intro=new TextBlock{Text="저장된 수정값이 없으면 자동 산출값을 사용합니다. ✎ 표시와 테두리가 있는 칸만 수정할 수 있습니다. 회색 칸은 읽기 전용입니다. 셀을 두 번 눌러 수정하세요. 수정값은 노란색으로 표시되며 자동값보다 우선합니다. 0도 입력값입니다. 외곽 치수·표면적은 참고값이며 문 유효 폭·채광·환기 면적이 아닙니다.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)}; DockPanel.SetDock(intro,Dock.Top); root.Children.Add(intro);
        var top=new DockPanel{Margin=new Thickness(0,0,0,8),LastChildFill=true}; DockPanel.SetDock(top,Dock.Top); root.Children.Add(top);
        ComboBox filter; TextBox search; TextBlock status; ICollectionView view;
        // Sorting by category, level and name fixes the row order before any user sorting.
        foreach(var element in DimensionValues.Elements(model).OrderBy(e=>e.Category).ThenBy(e=>e.Level).ThenBy(e=>e.Name))
        {
            // The fingerprint covers the element in the project phase; a stored input whose
            // fingerprint differs is marked for review.
            var key=element.Key.ToString(); var fingerprint=DimensionValues.Fingerprint(element,model.Project.Phase);
            // Adds condition measures to the model dimensions and leaves out the two door
            // measures. It keeps one candidate per MeasureId, preferring a non-null value and then
            // a non-geometry source. If the parameter value is null and geometry gives 900,
            // geometry wins; if both give 900, the model parameter wins.
            foreach(var dimension in element.Dimensions.Concat(ConditionInputs.ForElement(element,previous)).Where(d=>d.MeasureId!="door.frame_clear_width"&&d.MeasureId!="door.open_position_total_intrusion").GroupBy(x=>x.MeasureId).Select(g=>g.OrderBy(x=>x.Value==null?1:0).ThenBy(x=>x.Source==MeasurementSource.Geometry?1:0).First()))
            {
                // At most one stored input is used per element key and measure; the first match
                // wins.
                var p=previous.FirstOrDefault(x=>x.SubjectKey==key&&x.MeasureId==dimension.MeasureId);
                // Source reads "확인 필요" when there is no automatic value; otherwise it joins the
                // kind of source with estimated or confirmed quality. Condition rows show their
                // answer through ConditionInputs.Display instead of a number.
                var row=new Row{Key=key,Element=$"{element.Category} · {element.Level} · {element.Name} [{element.Key.ElementId}]",Measure=dimension.MeasureId,Item=ConditionInputs.IsBoolean(dimension.MeasureId)?ConditionInputs.Label(dimension.MeasureId):Label(dimension.MeasureId),Unit=dimension.Unit??"",AutomaticValue=dimension.Value,Automatic=ConditionInputs.IsBoolean(dimension.MeasureId)?ConditionInputs.Display(dimension.Value):(dimension.Value?.ToString("0.####",CultureInfo.InvariantCulture)??""),Source=dimension.Value==null?"확인 필요":((dimension.Source==MeasurementSource.Geometry?"형상 계산":dimension.Source==MeasurementSource.Relation?"수치 계산":"모델 값")+" / "+(dimension.Quality==MeasurementQuality.Estimated?"추정":"확인값")),Evidence=p?.Evidence??"",Fingerprint=fingerprint};
                // A missing-detail message, when present, takes the place of the source text.
                var detail=ImplementationMeasurements.MissingDetail(dimension); if(detail!=null)row.Source=detail;
                // A stored value with a null Value is treated as no override. Numbers are written
                // with "G" in invariant culture so that BuildInputs can parse them back.
                row.Initialize(p is not null&&p.Value!=null?(row.IsCondition?ConditionInputs.Display(p.Value):p.Value.Value.ToString("G",CultureInfo.InvariantCulture)):null,p is not null&&p.Fingerprint==fingerprint);
                Rows.Add(row);
            }
        }
        // Earlier inputs with no matching row are kept as copies so that applying does not delete
        // them.
        _preserved=previous.Where(x=>!Rows.Any(r=>r.Key==x.SubjectKey&&r.Measure==x.MeasureId)).Select(ProfileEditorService.Copy).ToList();
        filter=new ComboBox{ItemsSource=new[]{"전체","적용 조건","확인 필요"},SelectedIndex=0,Width=120,Margin=new Thickness(0,0,12,0)}; DockPanel.SetDock(filter,Dock.Left); top.Children.Add(filter);
        var searchLabel=new TextBlock{Text="검색 : ",VerticalAlignment=VerticalAlignment.Center}; DockPanel.SetDock(searchLabel,Dock.Left); top.Children.Add(searchLabel);
        top.Children.Add(search=new TextBox{MinWidth=160});
        var footer=new StackPanel{}; DockPanel.SetDock(footer,Dock.Bottom); root.Children.Add(footer); status=new TextBlock{Text="‘설정에 반영’을 누르면 수정값이 확정됩니다. 주황색은 모델 변경으로 재확인이 필요한 값입니다. 내용을 검토한 뒤 반영하세요. 수정 메모는 선택이며, 반영 후 법규 설정 창에서 저장하세요.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)}; footer.Children.Add(status);
        var bottom=new DockPanel{LastChildFill=false};footer.Children.Add(bottom);
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right}; DockPanel.SetDock(actions,Dock.Right); bottom.Children.Add(actions);
        // Validation errors from BuildInputs appear in the status line and keep the window open;
        // DialogResult is set only while the window is shown.
        var apply=new Button{Content="설정에 반영",MinWidth=121,Padding=new Thickness(12,6,12,6)}; actions.Children.Add(apply); apply.Click+=(_,_)=>{try{BuildInputs();if(IsVisible) DialogResult=true;}catch(Exception ex){status.Text=ex.Message;}};
        var cancel=new Button{Content="취소",IsCancel=true,MinWidth=121,Margin=new Thickness(8,0,0,0)}; cancel.Click+=(_,_)=>Close(); actions.Children.Add(cancel);
        _grid=new DataGrid{ItemsSource=Rows,AutoGenerateColumns=false,CanUserAddRows=false,CanUserDeleteRows=false,FrozenColumnCount=1}; root.Children.Add(_grid);
        // Both the filter combo and the search box rebuild the same view filter on every change.
        view=System.Windows.Data.CollectionViewSource.GetDefaultView(Rows); filter.SelectionChanged+=(_,_)=>FilterRows(); search.TextChanged+=(_,_)=>FilterRows();
        _grid.Columns.Add(new DataGridTextColumn{Header="요소",Binding=new Binding("Element"),IsReadOnly=true,MinWidth=312,Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
        Text("치수 / 적용 조건","Item",150,true); Text("단위","UnitDisplay",45,true);
        // Display template: a plain TextBlock that uses the modified and review highlights.
        var valueText=new FrameworkElementFactory(typeof(TextBlock));valueText.SetBinding(TextBlock.TextProperty,new Binding("UserValue"));valueText.SetValue(FrameworkElement.StyleProperty,ValueStyle(typeof(TextBlock)));
        // Editing template: a text box for numbers that commits on lost focus and is collapsed on
        // condition rows.
        var selector=new FrameworkElementFactory(typeof(Grid));var valueBox=new FrameworkElementFactory(typeof(TextBox));valueBox.SetBinding(TextBox.TextProperty,new Binding("UserValue"){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.LostFocus});var textStyle=new Style(typeof(TextBox),ValueStyle(typeof(TextBox)));var textHidden=new DataTrigger{Binding=new Binding("IsCondition"),Value=true};textHidden.Setters.Add(new Setter(UIElement.VisibilityProperty,Visibility.Collapsed));textStyle.Triggers.Add(textHidden);valueBox.SetValue(FrameworkElement.StyleProperty,textStyle);selector.AppendChild(valueBox);
        // Condition rows use a combo whose choice writes UserValue at once. Both editors sit in
        // one Grid, and the IsCondition triggers show only one of them.
        var conditionBox=new FrameworkElementFactory(typeof(ComboBox));conditionBox.SetValue(ItemsControl.ItemsSourceProperty,new[]{"미확인","예","아니오"});conditionBox.SetBinding(Selector.SelectedItemProperty,new Binding("UserValue"){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged});var conditionStyle=new Style(typeof(ComboBox));conditionStyle.Setters.Add(new Setter(UIElement.VisibilityProperty,Visibility.Collapsed));var conditionVisible=new DataTrigger{Binding=new Binding("IsCondition"),Value=true};conditionVisible.Setters.Add(new Setter(UIElement.VisibilityProperty,Visibility.Visible));conditionStyle.Triggers.Add(conditionVisible);conditionBox.SetValue(FrameworkElement.StyleProperty,conditionStyle);selector.AppendChild(conditionBox);_grid.Columns.Add(new DataGridTemplateColumn{Header="✎ 적용값",Width=110,SortMemberPath="UserValue",CellTemplate=new DataTemplate{VisualTree=valueText},CellEditingTemplate=new DataTemplate{VisualTree=selector}});
        Text("출처 / 상태","ValueSource",220,true);
        Text("✎ 수정 메모 (선택)","Evidence",245,false);
        // Runs after every column has been added, so each column gets an editable or read-only
        // cell look that follows its IsReadOnly flag.
        foreach(var column in _grid.Columns){var editable=!column.IsReadOnly;var cellStyle=new Style(typeof(DataGridCell),(Style)FindResource(typeof(DataGridCell)));cellStyle.Setters.Add(new Setter(Control.BackgroundProperty,new DynamicResourceExtension(editable?"DimensionEditable":"DimensionReadOnly")));cellStyle.Setters.Add(new Setter(ToolTipProperty,editable?"두 번 눌러 수정할 수 있습니다.":"읽기 전용 · 모델에서 가져온 정보입니다."));if(editable){cellStyle.Setters.Add(new Setter(Control.BorderBrushProperty,new DynamicResourceExtension("DimensionInputBorder")));cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty,new Thickness(1)));cellStyle.Setters.Add(new Setter(MarginProperty,new Thickness(2,1,2,1)));}column.CellStyle=cellStyle;}
        // The element column is resized on every layout pass to fill the space left over.
        _grid.LayoutUpdated+=StretchElementColumn;
        // Returns 0 when nothing is selected and there is no current row, and the status text then
        // explains how to select one.
        var restore=new Button{Content="선택값 자동으로 복원",MinWidth=150,Margin=new Thickness(0,0,8,0),Padding=new Thickness(12,6,12,6)};restore.Click+=(_,_)=>{int count=RestoreSelectedValues();status.Text=count==0?"되돌릴 행을 선택하세요. 적용값 셀을 클릭한 뒤 다시 누르세요.":$"{count}개 행을 자동값으로 되돌렸습니다. ‘설정에 반영’ 후 법규 설정을 저장하세요.";};DockPanel.SetDock(restore,Dock.Left);bottom.Children.Add(restore);
        foreach(var answer in new[]{"예","아니오"}){var button=new Button{Content="선택 조건 → "+answer,Margin=new Thickness(4,0,0,0),Padding=new Thickness(8,6,8,6)};button.Click+=(_,_)=>{int count=SetSelectedConditions(answer);status.Text=$"조건 {count}개를 '{answer}'로 지정했습니다. ‘설정에 반영’ 후 저장하세요.";};DockPanel.SetDock(button,Dock.Left);bottom.Children.Add(button);}
        // Index 1 keeps only condition rows; index 2 keeps rows with no automatic value or a
        // pending review. Search is a case-insensitive substring match on the element text and the
        // item, using the trimmed text.
        void FilterRows()=>view.Filter=item=>item is Row row&&(filter.SelectedIndex!=1||row.IsCondition)&&(filter.SelectedIndex!=2||row.AutomaticValue==null||row.NeedsReview)&&(string.IsNullOrWhiteSpace(search.Text)||(row.Element+" "+row.Item).IndexOf(search.Text.Trim(),StringComparison.OrdinalIgnoreCase)>=0);
    }
    /// <summary>
    /// Collects rows from both row and cell selections and keeps only condition rows, once each.
    /// Open edits are cancelled first so an open editor cannot write over the new answer.
    /// </summary>
    internal int SetSelectedConditions(string answer){if(!ConditionInputs.TryParse(answer,out _))throw new ArgumentException("예 또는 아니오를 지정하세요.");var selected=_grid.SelectedItems.OfType<Row>().Concat(_grid.SelectedCells.Select(c=>c.Item).OfType<Row>()).Where(r=>r.IsCondition).Distinct().ToList();_grid.CancelEdit(DataGridEditingUnit.Cell);_grid.CancelEdit(DataGridEditingUnit.Row);foreach(var row in selected)row.UserValue=answer;return selected.Count;}
    /// <summary>
    /// Unlike condition setting, this falls back to the current row when nothing is selected.
    /// </summary>
    internal int RestoreSelectedValues(){var selected=_grid.SelectedItems.OfType<Row>().Concat(_grid.SelectedCells.Select(cell=>cell.Item).OfType<Row>()).Distinct().ToList();if(selected.Count==0&&_grid.CurrentItem is Row current)selected.Add(current);if(selected.Count==0)return 0;_grid.CancelEdit(DataGridEditingUnit.Cell);_grid.CancelEdit(DataGridEditingUnit.Row);foreach(var row in selected)row.Reset();return selected.Count;}
    internal List<DimensionInput> BuildInputs()
    {
        // A pending cell or row edit that will not commit stops the build before anything is read.
        if(!_grid.CommitEdit(DataGridEditingUnit.Cell,true)||!_grid.CommitEdit(DataGridEditingUnit.Row,true))throw new InvalidOperationException("입력 형식을 확인하세요.");
        // Starts from the preserved inputs, so rows that are not shown keep their earlier values.
        var list=ProfileEditorService.Copy(_preserved);
        // Only overrides become inputs. Conditions are parsed through ConditionInputs, numbers in
        // invariant culture, and any value that is not finite or is below zero throws; zero is
        // accepted. Each new input takes the current fingerprint, user name and UTC time.
        foreach(var row in Rows) if(row.IsModified) {double value;if(!(row.IsCondition?ConditionInputs.TryParse(row.UserValue,out value):double.TryParse(row.UserValue,NumberStyles.Float,CultureInfo.InvariantCulture,out value))||!UnitConverter.IsFinite(value)||value<0)throw new InvalidOperationException($"{row.Element} · {row.Item}: 0 이상의 숫자를 입력하세요.");list.Add(new(){SubjectKey=row.Key,MeasureId=row.Measure,Value=value,Unit=row.Unit,Evidence=row.Evidence,Fingerprint=row.Fingerprint,Reviewer=Environment.UserName,SavedAtUtc=DateTime.UtcNow});}
        History=ProfileEditorService.Copy(_history);
        // A row with no earlier or new input is skipped. An unchanged input is replaced by the
        // earlier copy, so its reviewer and time stay and no history is written. Any other
        // difference adds a history entry, and a missing side falls back to the automatic value. A
        // row flagged for review with the same value still differs by fingerprint, so applying
        // refreshes it and logs an entry.
        foreach(var row in Rows){var before=_previous.FirstOrDefault(x=>x.SubjectKey==row.Key&&x.MeasureId==row.Measure);var after=list.FirstOrDefault(x=>x.SubjectKey==row.Key&&x.MeasureId==row.Measure);if(before==null&&after==null)continue;if(before!=null&&after!=null&&before.Value==after.Value&&before.Unit==after.Unit&&before.Evidence==after.Evidence&&before.Fingerprint==after.Fingerprint){list[list.IndexOf(after)]=ProfileEditorService.Copy(before);continue;}History.Add(new(){SubjectKey=row.Key,MeasureId=row.Measure,BeforeValue=before?.Value??row.AutomaticValue,AfterValue=after?.Value??row.AutomaticValue,Unit=row.Unit,BeforeManual=before!=null,AfterManual=after!=null,Memo=row.Evidence,Reviewer=Environment.UserName,ChangedAtUtc=DateTime.UtcNow,Fingerprint=row.Fingerprint});}
        // Clears the review flags because every fingerprint was rewritten above.
        foreach(var row in Rows)row.NeedsReview=false;Inputs=list;return list;
    }
    /// <summary>
    /// Maps known measure ids to display labels. Unknown ids try AdditionalMeasureInputs and, if
    /// that gives null, show the raw id.
    /// </summary>
    private static string Label(string id)=>id switch{"geometry.envelope_width"=>"외곽 X 치수 (추정)","geometry.envelope_depth"=>"외곽 Y 치수 (추정)","geometry.envelope_height"=>"외곽 Z 치수 (추정)","geometry.surface_area"=>"전체 표면적 (추정)","geometry.volume"=>"형상 체적 (추정)","room.area"=>"실 면적","room.perimeter"=>"실 둘레","room.height"=>"Room 설정 높이","room.volume"=>"실 체적","door.frame_clear_width"=>"문틀 안쪽 유효폭","door.open_position_total_intrusion"=>"개방상태 총 돌출 폭","door.nominal_width"=>"문 명목 폭","door.clear_width"=>"문 유효 통과 폭","door.height"=>"문 높이","window.width"=>"창 폭","window.height"=>"창 높이","window.sill_height"=>"창대 높이","door.front_clear_depth"=>"문 전면 유효거리","door.side_clear_space"=>"문 측면 유효거리","door.handle_height"=>"문 손잡이 높이","stair.total_height"=>"계단 전체 높이","stair.walk_distance"=>"피난 보행거리","corridor.clear_width"=>"복도 유효폭","stair.clear_width"=>"계단 유효폭","stair.riser_height"=>"계단 단높이","stair.tread_depth"=>"계단 단너비","stair.headroom"=>"계단 유효높이","stair.landing_width"=>"계단참 유효폭","railing.height"=>"난간 높이","parking.stall_width"=>"주차구획 폭","parking.stall_length"=>"주차구획 길이","parking.clear_height"=>"주차장 유효높이","building.footprint_area"=>"건축면적","building.gross_area"=>"연면적","building.floor_area_ratio_area"=>"용적률 산정 연면적","site.area"=>"대지면적","building.height"=>"건축물 높이","site.road_width"=>"접도 도로 너비","site.road_frontage_length"=>"도로 접도 길이","site.setback_from_building_line"=>"건축선 이격거리","site.setback_from_adjacent_lot"=>"인접대지 이격거리","site.north_setback"=>"정북방향 이격거리","wall.length"=>"벽 길이","wall.thickness"=>"벽 두께","wall.area"=>"벽 면적","wall.volume"=>"벽 체적","floor.area"=>"바닥 면적","floor.volume"=>"바닥 체적","ceiling.area"=>"천장 면적","ceiling.volume"=>"천장 체적",_=>AdditionalMeasureInputs.Label(id)??id};
    /// <summary>
    /// Read-only and editable text columns share this helper; edits are written back on lost focus.
    /// </summary>
    private void Text(string title,string property,double width,bool readOnly){_grid.Columns.Add(new DataGridTextColumn{Header=title,Width=width,IsReadOnly=readOnly,Binding=new Binding(property){UpdateSourceTrigger=UpdateSourceTrigger.LostFocus}});}
    private Style ValueStyle(Type type)
    {
        // Only the text box builds on the theme's TextBox style and gets the editable background;
        // the TextBlock starts from an empty style.
        var s=new Style(type);if(type==typeof(TextBox)){s.BasedOn=(Style)FindResource(typeof(TextBox));s.Setters.Add(new Setter(Control.BackgroundProperty,new DynamicResourceExtension("DimensionEditable")));s.Setters.Add(new Setter(Control.ForegroundProperty,new DynamicResourceExtension("MainGray")));}
        var modified=new DataTrigger{Binding=new Binding("IsModified"),Value=true};modified.Setters.Add(new Setter(type==typeof(TextBlock)?TextBlock.BackgroundProperty:Control.BackgroundProperty,new SolidColorBrush(Color.FromRgb(255,231,153))));modified.Setters.Add(new Setter(type==typeof(TextBlock)?TextBlock.ForegroundProperty:Control.ForegroundProperty,new SolidColorBrush(Color.FromRgb(83,51,0))));s.Triggers.Add(modified);
        // The review trigger is added after the modified trigger, so in WPF its orange background
        // wins when both flags are true.
        var review=new DataTrigger{Binding=new Binding("NeedsReview"),Value=true};review.Setters.Add(new Setter(type==typeof(TextBlock)?TextBlock.BackgroundProperty:Control.BackgroundProperty,new SolidColorBrush(Color.FromRgb(255,191,128))));s.Triggers.Add(review);return s;
    }
    private void StretchElementColumn(object? sender,EventArgs e)
    {
        // Leftover width is the grid width minus its borders, the vertical scrollbar when it is
        // visible, and all other column widths, with a minimum of 312. With a width of 1200,
        // borders of 1, no scrollbar and 770 for the other columns, the result is 428.
        if(_grid.ActualWidth<=0)return;var scrollViewer=DimensionInputsWindow.FindScrollViewer(_grid);var v=scrollViewer?.ComputedVerticalScrollBarVisibility==Visibility.Visible?SystemParameters.VerticalScrollBarWidth:0;var width=Math.Max(312,_grid.ActualWidth-_grid.BorderThickness.Left-_grid.BorderThickness.Right-v-_grid.Columns.Skip(1).Sum(c=>c.ActualWidth));
        // The half-unit tolerance skips resizes that would only trigger another layout pass with
        // no visible change.
        if(Math.Abs(_grid.Columns[0].ActualWidth-width)>.5)_grid.Columns[0].Width=new DataGridLength(width);
    }
    /// <summary>
    /// Depth-first search of the visual tree that returns the first ScrollViewer found, or null if
    /// there is none.
    /// </summary>
    internal static ScrollViewer? FindScrollViewer(DependencyObject parent){for(int i=0;i<VisualTreeHelper.GetChildrenCount(parent);i++){var child=VisualTreeHelper.GetChild(parent,i);if(child is ScrollViewer found)return found;var nested=FindScrollViewer(child);if(nested!=null)return nested;}return null;}
}
