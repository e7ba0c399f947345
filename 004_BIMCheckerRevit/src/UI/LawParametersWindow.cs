/*
 * Builds a fixed-width dialog with one checkbox row per group in ModelParameterCatalog.Groups,
 * each labelled with the group's label, parameter count, type-parameter count and help text. The
 * constructor records each group's id alongside its checkbox, and SelectedGroups reads the checked
 * ones back in catalog order. The add button sets DialogResult only when at least one group is
 * checked. The test members read the label texts and set checkboxes by group id.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using BIMChecker.Core.Measures;

namespace BIMChecker.Revit.UI;

/// <summary>
/// Chooses which built-in Project Parameter groups to add to the model.
/// </summary>
internal sealed class LawParametersWindow : Window
{
    /// <summary>
    /// Pairs each group id with its checkbox in catalog order; SelectedGroups and SelectForTest
    /// both read this list.
    /// </summary>
    private readonly List<(string Group, CheckBox Box)> _groups = new();
    private readonly List<TextBlock> _descriptions = new();

    internal IReadOnlyList<string> DescriptionsForTest => _descriptions.Select(t => t.Text).ToList();

    public LawParametersWindow()
    {
        Title = "법규 파라미터 추가";
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        EditorWindowTheme.Apply(this);

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.SetResourceReference(StackPanel.BackgroundProperty, "BackgroundColor");
        Content = panel;

        panel.Children.Add(new TextBlock
        {
            Text = "선택한 항목의 공유 파라미터를 현재 모델에 추가합니다. 값은 넣지 않으며, 같은 이름의 파라미터가 이미 있으면 바꾸지 않습니다. 타입 파라미터는 타입에 한 번 입력하면 그 타입의 모든 요소에 적용됩니다. 추가 후 Revit의 실행 취소로 되돌릴 수 있습니다.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });

        foreach (var group in ModelParameterCatalog.Groups)
        {
            // Counts only definitions whose Group matches this group's Id; a group with none still
            // gets a row, shown with a count of 0.
            var definitions = ModelParameterCatalog.All.Where(p => p.Group == group.Id).ToList();

            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };

            var box = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 8, 0),
            };
            AutomationProperties.SetName(box, group.Label);
            DockPanel.SetDock(box, Dock.Left);

            // Clicking the label toggles the checkbox as well.
            var label = new TextBlock
            {
                Text = $"{group.Label} · {definitions.Count}개 (타입 {definitions.Count(p => p.OnType)}개)\n{group.Help}",
                TextWrapping = TextWrapping.Wrap,
                Cursor = Cursors.Hand,
            };
            // Any state other than checked, including null, becomes checked, and checked becomes
            // unchecked.
            label.MouseLeftButtonUp += (_, _) => box.IsChecked = box.IsChecked != true;

            row.Children.Add(box);
            row.Children.Add(label);
            _groups.Add((group.Id, box));
            _descriptions.Add(label);
            panel.Children.Add(row);
        }

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        panel.Children.Add(buttons);

        var ok = new Button { Content = "모델에 추가", MinWidth = 121, Padding = new Thickness(12, 6, 12, 6), IsDefault = true };
        ok.Click += (_, _) =>
        {
            // With nothing checked the click does nothing and the dialog stays open; IsDefault
            // means Enter takes the same path.
            if (SelectedGroups.Count > 0) DialogResult = true;
        };
        buttons.Children.Add(ok);

        buttons.Children.Add(new Button { Content = "취소", MinWidth = 121, Margin = new Thickness(8, 0, 0, 0), IsCancel = true });
    }

    public IReadOnlyList<string> SelectedGroups =>
        _groups.Where(g => g.Box.IsChecked == true).Select(g => g.Group).ToList();

    internal void SelectForTest(params string[] keys)
    {
        // Checks exactly the groups whose id is in keys and unchecks all others; keys matching no
        // group are ignored.
        foreach (var g in _groups) g.Box.IsChecked = keys.Contains(g.Group);
    }
}
