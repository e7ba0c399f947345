/*
 * Defines the JSON shapes for extracted model data: keys that locate an element in a host or
 * linked document, 3D points, common element fields with parameter and dimension samples, and
 * level records. ElementInfo is abstract and holds the fields every element shares, and
 * ElementKey.ToString gives a string identity built from document, link path and unique id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Extract {
    public sealed class ElementKey {
        [JsonProperty("doc")] public string DocumentId { get; set; } = "";
        [JsonProperty("link")] public string LinkPath { get; set; } = "";
        [JsonProperty("id")] public long ElementId { get; set; }
        [JsonProperty("host_id")] public long HostElementId { get; set; }
        /// <summary>
        /// LinkPath must not be null, since its Length is read directly; an empty path means the
        /// element is in the host document.
        /// </summary>
        [JsonIgnore] public bool IsLinked => LinkPath.Length > 0;
        /// <summary>
        /// With a DocumentId, each part is percent-escaped so a slash inside a part cannot be
        /// mistaken for a separator: doc "a/b", link "", uid "u" gives "a%2Fb//u". Without one, the
        /// key is the bare UniqueId or "LinkPath:UniqueId". The numeric ids never appear in the
        /// string.
        /// </summary>
        public override string ToString() => !string.IsNullOrEmpty(DocumentId)
            ? Uri.EscapeDataString(DocumentId) + "/" + Uri.EscapeDataString(LinkPath) + "/" + Uri.EscapeDataString(UniqueId)
            : (!IsLinked ? UniqueId : LinkPath + ":" + UniqueId);

        [JsonProperty("uid")] public string UniqueId { get; set; } = "";
    }
    public sealed class Pt {
        [JsonProperty("x")] public double X { get; set; }
        [JsonProperty("y")] public double Y { get; set; }
        [JsonProperty("z")] public double Z { get; set; }
    }
    public abstract class ElementInfo {
        [JsonProperty("key")] public ElementKey Key { get; set; } = new ElementKey();
        [JsonProperty("category")] public string Category { get; set; } = "";
        [JsonProperty("type")] public string TypeName { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("family")] public string FamilyName { get; set; }
        [JsonProperty("params")] public Dictionary<string, string> Params { get; set; } = new Dictionary<string, string>();
        [JsonProperty("level")] public string Level { get; set; }
        [JsonProperty("level_key")] public ElementKey LevelKey { get; set; }
        /// <summary>
        /// Left out of the JSON when null, unlike the other lists, which default to empty.
        /// </summary>
        [JsonProperty("condition_facts", NullValueHandling = NullValueHandling.Ignore)] public List<Measures.Measurement> ConditionFacts { get; set; }
        /// <summary>
        /// Parameters and Dimensions carry no JsonProperty, so they serialize under their C#
        /// property names.
        /// </summary>
        public List<ParameterSample> Parameters { get; set; } = new List<ParameterSample>();
        public List<Measures.Measurement> Dimensions { get; set; } = new List<Measures.Measurement>();
        /// <summary>
        /// Level "L1" and Name "Door" give "L1 Door"; with no level only the name is shown.
        /// </summary>
        [JsonIgnore] public string Display => !string.IsNullOrEmpty(Level) ? Level + " " + Name : Name;
    }
    public sealed class ParameterSample {
        public string Name { get; set; } = "";
        public string BuiltIn { get; set; }
        public string SharedGuid { get; set; }
        public string ApplyTo { get; set; } = "instance";
        public string ValueKind { get; set; } = "";
        public double? Value { get; set; }
        public string Text { get; set; }

        public string Unit { get; set; }
        public double? RawValue { get; set; }
        public string RawUnit { get; set; }
    }
    public sealed class LevelInfo {
        public string Name { get; set; } = "";
        public double Elevation { get; set; }
        public bool IsBelowGrade { get; set; }
        public long ElementId { get; set; }
    }
}
