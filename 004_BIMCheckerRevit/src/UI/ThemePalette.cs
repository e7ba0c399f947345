/*
 * Writes a fixed set of named solid-colour brushes into a resource dictionary, choosing either the
 * light or the dark hex value for each entry from one flag.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace BIMChecker.Revit.UI
{
    /// <summary>
    /// Revit UI 팔레트에 맞춰 리소스 브러시를 바꾼다.
    /// </summary>
    internal static class ThemePalette
    {
        /// <param name="dark">true이면 어두운 팔레트</param>
        public static void Apply(ResourceDictionary resources, bool dark)
        {
            // Each entry pairs a resource key with its light and dark colours; a key listed here
            // is written into the dictionary on every call.
            var palette = new List<(string Key, string Light, string Dark)>
            {
                ("DimensionReadOnly",  "#edf0f3", "#253247"),
                ("DimensionEditable",  "#ffffff", "#344961"),
                ("DimensionInputBorder","#7898bf","#86aadd"),
                ("ConditionHeader",    "#ebe8e5", "#35475f"),
                ("ConditionRow",       "#ffffff", "#1e2f47"),
                ("ConditionAlternate", "#ebe8e5", "#263951"),
                ("ConditionLine",      "#a5b6bf", "#64758a"),
                // 공용 브러시
                ("BackgroundColor",        "#f5f3f1", "#18263c"),
                ("MainGray",               "#18263c", "#ffffff"),
                ("SecondaryGray",          "#8d8d8d", "#c9d1da"),
                ("HoverGray",              "#e8e8e8", "#465162"),
                ("WhiteColour",            "#ffffff", "#18263c"),
                ("AuxiliaryGray",          "#a5b6bf", "#667075"),
                ("SecondaryBackgroundColor","#ebe8e5","#515a6c"),
            };

            foreach (var (key, light, darkHex) in palette)
            {
                // ConvertFromString parses the "#rrggbb" text into a Color and throws on a
                // malformed value.
                var brush = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(dark ? darkHex : light));
                // Freezing makes the brush immutable, so it can be shared across threads and WPF
                // does not track changes to it.
                brush.Freeze();
                // The indexer replaces any existing resource with this key or adds a new one.
                resources[key] = brush;
            }
        }
    }
}
