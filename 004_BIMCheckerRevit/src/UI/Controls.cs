/*
 * WPF support for a Revit check-results view. A converter and a validation rule share one parse,
 * so a text box can edit a JSON object mapping and reject text that has duplicate keys. ResultNode
 * is a tree item whose expansion state notifies the UI. ResultSelection takes a result back into
 * Revit: it checks that the active document produced the result, then selects and optionally zooms
 * to either host elements or one element inside a loaded link.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.UI;

internal sealed class MappingJsonConverter: System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Any value that is not a JObject shows as empty text, and a JObject is written as compact
    /// single-line JSON.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is JObject mapping ? mapping.ToString(Formatting.None) : "";
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Blank input converts to null, which clears the mapping. Parse errors and duplicate keys
        // return UnsetValue, which tells the binding not to update the source.
        string text = value?.ToString()?.Trim() ?? "";
        if (text.Length == 0) return null;
        try { return JObject.Parse(text, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }); }
        catch (JsonException) { return System.Windows.DependencyProperty.UnsetValue; }
    }
}

internal sealed class MappingJsonValidationRule: System.Windows.Controls.ValidationRule
{
    /// <summary>
    /// Uses the converter itself, so what passes validation is exactly what converts. Blank text
    /// converts to null and therefore passes.
    /// </summary>
    public override ValidationResult Validate(object value, CultureInfo cultureInfo) =>
        new MappingJsonConverter().ConvertBack(value, typeof(JObject), null, cultureInfo) != System.Windows.DependencyProperty.UnsetValue
            ? ValidationResult.ValidResult
            : new ValidationResult(false, "중복 키 없는 JSON 객체를 입력해 주세요.");
}

/// <summary>
/// Only IsExpanded raises PropertyChanged, so the other properties must be set before a bound view
/// reads them.
/// </summary>
public sealed class ResultNode : System.ComponentModel.INotifyPropertyChanged
{
    private bool _expanded;
    public string Title { get; set; } = "";
    public string Suffix { get; set; } = "";
    public string Icon { get; set; } = "";
    public System.Windows.Media.Brush Brush { get; set; } = System.Windows.Media.Brushes.Gray;
    public ObservableCollection<ResultNode> Children { get; } = [];
    public CheckResult Result { get; set; }
    public RuleDefinition Rule { get; set; }
    public string Tip { get; set; }
    public bool IsExpanded
    {
        get => _expanded;
        set { _expanded = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsExpanded")); }
    }
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
}

internal static class ResultSelection
{
    /// <summary>
    /// Each failure throws InvalidOperationException with a message meant for the user, after any
    /// selection made so far.
    /// </summary>
    public static void Apply(UIDocument ui, string documentId, CheckResult result, bool zoom)
    {
        var doc = ui.Document;
        if (documentId != Extractor.DocumentIdentity.For(doc))
            throw new InvalidOperationException("결과를 생성한 문서로 전환한 뒤 선택해 주세요.");

        // Keys with exactly three slash-separated parts are treated as
        // document/container/unique-id, each part URI-escaped. For example, "a/b" gives two parts
        // and uses the ElementIds fallback instead.
        string[] parts = (result.SubjectKey ?? "").Split('/');
        if (parts.Length != 3)
        {
            // Ids whose elements no longer exist in the document are dropped before selecting.
            var ids = result.ElementIds.Select(i => new ElementId(i))
                .Where(id => doc.GetElement(id) != null).ToList();
            if (ids.Count == 0) throw new InvalidOperationException("검토 대상이 현재 모델에 없습니다. 다시 검토해 주세요.");
            ui.Selection.SetElementIds(ids);
            if (zoom) ui.ShowElements(ids);
            return;
        }

        string mappedDoc = Uri.UnescapeDataString(parts[0]);
        string containerPath = Uri.UnescapeDataString(parts[1]);
        string elementUid = Uri.UnescapeDataString(parts[2]);
        if (mappedDoc != documentId)
            throw new InvalidOperationException("결과의 원본 문서 식별자가 일치하지 않습니다.");
        // An empty container part means the element lives in the host document and is looked up by
        // its unique id string.
        if (containerPath.Length == 0)
        {
            var hostElement = doc.GetElement(elementUid)
                ?? throw new InvalidOperationException("검토 대상이 삭제됐습니다. 다시 검토해 주세요.");
            ui.Selection.SetElementIds(new[] { hostElement.Id });
            if (zoom) ui.ShowElements(hostElement.Id);
            return;
        }
        if (containerPath.Contains('/'))
            throw new InvalidOperationException("중첩 링크 원본 선택은 아직 지원하지 않습니다. 링크 문서에서 확인해 주세요.");

        // The container part is the unique id of the link instance in the host document.
        var link = doc.GetElement(containerPath) as RevitLinkInstance
            ?? throw new InvalidOperationException("검토한 링크 배치가 없습니다.");
        var linkDoc = link.GetLinkDocument()
            ?? throw new InvalidOperationException("링크를 로드한 뒤 선택해 주세요.");
        var linkElement = linkDoc.GetElement(elementUid)
            ?? throw new InvalidOperationException("링크 원본 요소가 삭제됐습니다.");
        // A linked element can't be selected by ElementId, so a link reference through the
        // instance is selected instead.
        ui.Selection.SetReferences(new[] { new Reference(linkElement).CreateLinkReference(link) });
        if (zoom)
        {
            BoundingBoxXYZ bounds = linkElement.get_BoundingBox(null);
            var uiView = ui.GetOpenUIViews()
                .FirstOrDefault(v => v.ViewId == doc.ActiveView.Id);
            if (bounds == null || uiView == null)
                throw new InvalidOperationException("원본 요소를 선택했습니다. 현재 뷰에서는 확대 영역을 계산할 수 없습니다.");
            // Combines the link placement with the box's own transform, so the corners land in
            // host model coordinates.
            Transform transform = link.GetTotalTransform()
                .Multiply(bounds.Transform);
            // All eight corners are transformed before taking the minimum and maximum. With a
            // rotated link, transforming only Min and Max would not bound the element.
            var points = new[] { bounds.Min.X, bounds.Max.X }.SelectMany(x =>
                new[] { bounds.Min.Y, bounds.Max.Y }.SelectMany(y =>
                    new[] { bounds.Min.Z, bounds.Max.Z }.Select(z =>
                        transform.OfPoint(new XYZ(x, y, z))))).ToList();
            // Pads the zoom rectangle by one internal unit on each axis so the element isn't flush
            // with the view edge.
            var pad = new XYZ(1, 1, 1);
            uiView.ZoomAndCenterRectangle(
                new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)) - pad,
                new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)) + pad);
        }
    }
}
