/*
 * Places a door or window in a wall so its width, height and bottom elevation match a Draft
 * opening read from JSON. Place ranks candidate types by requested family name, exact size,
 * requested type name, smallest size difference, then lowest id. If the best type is off-size,
 * Place duplicates it under a unique name and sets the size. Straight walls get a level-based
 * hosted instance with its sill height set. Arc walls use an embedded work-plane-based family
 * placed on the exterior side face by PlaceOnFace. Elements are created and regenerated, so
 * callers must have an open transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Garnevia.PilotPane;

/// <summary>직선 호스트와 원호 호스트에서 동일한 문·창 형식을 사용해 Draft 개구부를 재현한다.</summary>
internal static partial class HostedDraftInsert
{
    /// <summary>
    /// One millimetre in Revit's internal feet, used for every size and position comparison below.
    /// </summary>
    private const double Tolerance = 1.0 / 304.8;

    internal static void Place(Document doc, Wall wall, Level level, XYZ bottom, double width, double height, JsonElement data)
    {
        bool door = data.GetProperty("kind").GetString() switch { "door" => true, "window" => false, _ => throw new InvalidDataException("문·창 종류를 확인하세요.") };
        BuiltInCategory category = door ? BuiltInCategory.OST_Doors : BuiltInCategory.OST_Windows;
        string family = data.GetProperty("family").GetString()!, type = data.GetProperty("type").GetString()!;
        // On an arc wall only the Garnevia arc family qualifies; otherwise any one-level-based
        // hosted family of the category does.
        Family? arcFamily = wall.Location is LocationCurve { Curve: Arc } ? LoadArcFamily(doc, door) : null;
        // A type survives only if each dimension already matches within tolerance or is writable,
        // so a duplicate can be corrected; e.g. 915 mm read-only width for a 900 mm request drops
        // the type.
        var match = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(category).Cast<FamilySymbol>()
            .Where(s => arcFamily is not null ? s.Family.Id == arcFamily.Id : s.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted)
            .Select(s => new { Symbol = s, W = Dimension(s, true), H = Dimension(s, false) }).Where(c => c.W is not null && c.H is not null)
            .Select(c => new { c.Symbol, c.W, c.H, Dw = Math.Abs(c.W!.AsDouble() - width), Dh = Math.Abs(c.H!.AsDouble() - height) })
            .Where(c => (c.Dw <= Tolerance || !c.W!.IsReadOnly) && (c.Dh <= Tolerance || !c.H!.IsReadOnly))
            .OrderByDescending(c => c.Symbol.FamilyName == family).ThenByDescending(c => c.Dw <= Tolerance && c.Dh <= Tolerance).ThenByDescending(c => c.Symbol.Name == type).ThenBy(c => c.Dw + c.Dh).ThenBy(c => c.Symbol.Id.Value).FirstOrDefault();
        if (match is null) throw new InvalidDataException(door ? "프로젝트에 폭과 높이를 사용할 수 있는 벽 호스트 문 패밀리를 로드하세요." : "프로젝트에 폭과 높이를 사용할 수 있는 벽 호스트 창 패밀리를 로드하세요.");
        FamilySymbol symbol = match.Symbol;
        if (match.Dw > Tolerance || match.Dh > Tolerance)
        {
            // E.g. 900 by 2100 mm gives "Draft 900 x 2100 mm"; if that name exists in the family,
            // case-insensitively, it tries " (2)", " (3)" and so on.
            string baseName = FormattableString.Invariant($"Draft {width * 304.8:0.#} x {height * 304.8:0.#} mm");
            var names = symbol.Family.GetFamilySymbolIds().Select(id => doc.GetElement(id)!.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            string name = baseName; int n = 2;
            while (names.Contains(name)) { name = $"{baseName} ({n})"; n++; }
            symbol = (FamilySymbol)symbol.Duplicate(name);
            // Only dimensions outside tolerance are written; the others keep the duplicated
            // values.
            if (match.Dw > Tolerance) Dimension(symbol, true)!.Set(width);
            if (match.Dh > Tolerance) Dimension(symbol, false)!.Set(height);
        }
        if (!symbol.IsActive) symbol.Activate();
        // Regeneration lets activation and the new values take effect before both dimensions are
        // re-read to confirm the type carries the Draft size.
        doc.Regenerate();
        if (Math.Abs(Dimension(symbol, true)!.AsDouble() - width) > Tolerance || Math.Abs(Dimension(symbol, false)!.AsDouble() - height) > Tolerance)
            throw new InvalidDataException("문·창 패밀리 치수가 Draft 개구부와 일치하지 않습니다.");
        if (arcFamily is not null) { PlaceOnFace(doc, wall, bottom, symbol, height); return; }
        // The instance starts at level elevation; height comes from the sill, e.g. bottom 10.5 ft
        // on a 10 ft level gives sill 0.5 ft.
        FamilyInstance instance = doc.Create.NewFamilyInstance(new XYZ(bottom.X, bottom.Y, level.ProjectElevation), symbol, wall, level, StructuralType.NonStructural);
        var sill = instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
        double target = bottom.Z - level.ProjectElevation;
        if (sill is { IsReadOnly: false }) sill.Set(target);
        else if (Math.Abs((sill?.AsDouble() ?? 0) - target) > Tolerance) throw new InvalidDataException("패밀리의 하단 높이를 변경할 수 없습니다.");
        doc.Regenerate();
        if (instance.Host?.Id != wall.Id) throw new InvalidDataException("문·창이 선택한 호스트 벽에 배치되지 않았습니다.");
    }
    private static Family? LoadArcFamily(Document doc, bool door)
    {
        string name = door ? "Garnevia Arc Door" : "Garnevia Arc Window";
        Family? loaded = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == name && f.FamilyCategory.Id.Value == (door ? (long)BuiltInCategory.OST_Doors : (long)BuiltInCategory.OST_Windows));
        // An existing family is reused only if work-plane based; otherwise the embedded .rfa is
        // written to a temporary folder, loaded, and the file and folder removed even on failure.
        if (loaded?.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased) return loaded;
        string resource = name + ".rfa"; using Stream source = typeof(HostedDraftInsert).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidDataException(resource + " 패밀리 리소스를 찾을 수 없습니다.");
        DirectoryInfo folder = Directory.CreateTempSubdirectory("GarneviaArcFamily-"); string path = Path.Combine(folder.FullName, resource);
        try { using (FileStream target = File.Create(path)) source.CopyTo(target); if (!doc.LoadFamily(path, out Family family)) throw new InvalidDataException(name + " 패밀리를 로드할 수 없습니다."); return family; }
        finally { File.Delete(path); folder.Delete(); }
    }
    private static void PlaceOnFace(Document doc, Wall wall, XYZ bottom, FamilySymbol symbol, double height)
    {
        // Mid-height anchor keeps the projection inside the face; the insertion point keeps the
        // projected plan position but returns to the bottom elevation.
        XYZ anchor = bottom + XYZ.BasisZ * (height / 2);
        foreach (Reference reference in HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior))
        {
            if (wall.GetGeometryObjectFromReference(reference) is not Face face || face.Project(anchor) is not { } projection || !face.IsInside(projection.UVPoint)) continue;
            // Z crossed with the face normal gives a horizontal direction along the wall face for
            // the instance.
            XYZ normal = face.ComputeNormal(projection.UVPoint), axis = XYZ.BasisZ.CrossProduct(normal).Normalize(); XYZ point = new(projection.XYZPoint.X, projection.XYZPoint.Y, bottom.Z);
            FamilyInstance instance = doc.Create.NewFamilyInstance(reference, point, axis, symbol); doc.Regenerate();
            if (!InstanceVoidCutUtils.InstanceVoidCutExists(wall, instance)) { InstanceVoidCutUtils.AddInstanceVoidCut(doc, wall, instance); doc.Regenerate(); }
            // Only the first face containing the anchor is tried; a failed check throws rather
            // than moving to the next face.
            if (instance.Host?.Id == wall.Id && instance.Location is LocationPoint locationPoint && locationPoint.Point.DistanceTo(point) <= Tolerance) return;
            throw new InvalidDataException("원호 벽에 문·창의 삽입점을 고정할 수 없습니다.");
        }
        throw new InvalidDataException("선택한 위치에서 원호 벽의 외부 면을 찾을 수 없습니다.");
    }
}
