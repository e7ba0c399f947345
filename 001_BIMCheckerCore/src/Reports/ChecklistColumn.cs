/*
 * Describes one checklist report column (key, header text and width, default 18), serialized under
 * lower-case JSON property names.
 */
using BIMChecker.Core.Checkers;
using Newtonsoft.Json;
namespace BIMChecker.Core.Reports
{
    public sealed class ChecklistColumn
    {
        [JsonProperty("key")] public string Key { get; set; } = "";
        [JsonProperty("header")] public string Header { get; set; } = "";
        [JsonProperty("width")] public double Width { get; set; } = 18.0;
    }
}
