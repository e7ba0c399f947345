using System.Windows;
using System.Windows.Controls;

namespace BIMChecker.Revit.UI;

/// <summary>
/// The settings window's wider button, for labels longer than the plain "Padding 10,2" buttons
/// beside it (login, input windows, mapping editor).
/// </summary>
public class SettingsWideButton : Button
{
    public SettingsWideButton()
    {
        MinWidth = 120;
        Padding = new Thickness(14, 2, 14, 2);
    }
}
