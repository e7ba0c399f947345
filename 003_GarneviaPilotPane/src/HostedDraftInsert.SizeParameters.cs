using Autodesk.Revit.DB;

namespace Garnevia.PilotPane;

internal static partial class HostedDraftInsert
{
    /// <summary>The width or height parameter of a window (WINDOW_*) or of a door or other insert (DOOR_*).</summary>
    internal static BuiltInParameter SizeKey(Element element, bool width) =>
        element.Category?.BuiltInCategory == BuiltInCategory.OST_Windows
            ? (width ? BuiltInParameter.WINDOW_WIDTH : BuiltInParameter.WINDOW_HEIGHT)
            : (width ? BuiltInParameter.DOOR_WIDTH : BuiltInParameter.DOOR_HEIGHT);

    /// <summary>
    /// The width (<paramref name="width"/> true) or height length parameter of a door or window
    /// type, or null when the type has none.
    /// </summary>
    private static Parameter? Dimension(FamilySymbol symbol, bool width) =>
        symbol.get_Parameter(SizeKey(symbol, width)) is { StorageType: StorageType.Double } parameter ? parameter : null;
}
