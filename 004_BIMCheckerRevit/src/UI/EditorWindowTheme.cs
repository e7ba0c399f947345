using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BIMChecker.Revit.UI;

/// <summary>
/// Gives the BIM Checker editor windows a shared look. The editor theme dictionary is merged into
/// the window's own resources, the light or dark palette is applied, and the SystemColors brushes
/// are mapped onto the palette so standard controls pick it up too.
/// </summary>
internal static class EditorWindowTheme
{
    /// <param name="dark">
    /// User choice. When it is not set, the default theme is applied.
    /// </param>
    public static void Apply(Window window, bool? dark = null)
    {
        var assembly = typeof(EditorWindowTheme).Assembly.GetName().Name;
        var themeUri = new Uri(
            $"pack://application:,,,/{assembly};component/UI/EditorTheme.xaml",
            UriKind.Absolute);

        // The check keeps repeated calls on the same window from merging the theme dictionary a
        // second time.
        if (!window.Resources.MergedDictionaries.Any(d => d.Source == themeUri))
            window.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = themeUri });

        if (dark.HasValue) ThemePalette.Apply(window.Resources, dark.Value);
        else Theme.Apply(window.Resources);

        window.SetResourceReference(Control.BackgroundProperty, "BackgroundColor");
        window.SetResourceReference(Control.ForegroundProperty, "MainGray");
        window.FontFamily = new FontFamily("Malgun Gothic");
        window.FontSize = 13;

        foreach (var (key, color) in new[]
        {
            (SystemColors.WindowBrushKey, "WhiteColour"),
            (SystemColors.WindowTextBrushKey, "MainGray"),
            (SystemColors.ControlBrushKey, "SecondaryBackgroundColor"),
            (SystemColors.ControlTextBrushKey, "MainGray"),
            (SystemColors.InactiveSelectionHighlightBrushKey, "HoverGray"),
            (SystemColors.InactiveSelectionHighlightTextBrushKey, "MainGray"),
        })
        {
            // FindResource runs after the palette is applied, so the system brushes take the
            // palette's current brushes; a missing key throws here.
            window.Resources[key] = window.FindResource(color);
        }

        // Runs last so the size limits apply to whatever size the constructor set before calling
        // Apply.
        Constrain(window, SystemParameters.WorkArea.Size);
    }

    /// <summary>
    /// Keep a dialog inside the display it opens on: no dialog can be larger than the area it is
    /// shown in.
    /// </summary>
    internal static void Constrain(Window window, Size available)
    {
        // Minimums are lowered only, never raised, so a small window keeps its own minimum and a
        // large one cannot exceed the area.
        window.MinWidth = Math.Min(window.MinWidth, available.Width);
        window.MinHeight = Math.Min(window.MinHeight, available.Height);
        window.MaxWidth = available.Width;
        window.MaxHeight = available.Height;

        // An unset Width is NaN; Math.Min with NaN would give NaN, so only explicit sizes are
        // clamped. For example, 640 on a 600-wide area becomes 600.
        if (!double.IsNaN(window.Width)) window.Width = Math.Min(window.Width, available.Width);
        if (!double.IsNaN(window.Height)) window.Height = Math.Min(window.Height, available.Height);
    }
}
