using Autodesk.Revit.DB;

namespace Garnevia.PilotPane;

internal static partial class HostedDraftInsert
{
    /// <summary>
    /// The width (<paramref name="width"/> true) or height length parameter of a door or window
    /// type, or null when the type has none. Doors use DOOR_WIDTH/DOOR_HEIGHT and windows
    /// WINDOW_WIDTH/WINDOW_HEIGHT.
    /// </summary>
    private static Parameter? Dimension(FamilySymbol symbol, bool width)
    {
        bool door = symbol.Category?.BuiltInCategory == BuiltInCategory.OST_Doors;
        var key = door ? (width ? BuiltInParameter.DOOR_WIDTH : BuiltInParameter.DOOR_HEIGHT)
            : (width ? BuiltInParameter.WINDOW_WIDTH : BuiltInParameter.WINDOW_HEIGHT);
        var parameter = symbol.get_Parameter(key);
        return parameter is { StorageType: StorageType.Double } ? parameter : null;
    }
}
