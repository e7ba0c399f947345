using System.Windows;
using Autodesk.Revit.UI;

namespace BIMChecker.Revit.UI
{
    /// <summary>
    /// Revit 팔레트에 맞춰 창 색을 정한다. 현재 테마를 읽지 못하면 밝은 테마로 본다.
    /// </summary>
    internal static class Theme
    {
        public static bool IsDark
        {
            get
            {
                // A failure reading the host theme falls back to the light palette rather than
                // stopping the window from opening.
                try { return UIThemeManager.CurrentTheme == UITheme.Dark; }
                catch { return false; }
            }
        }

        public static void Apply(ResourceDictionary resources) => ThemePalette.Apply(resources, IsDark);
    }
}
