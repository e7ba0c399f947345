/*
 * Describes one model parameter by name, label, kind, category and group, and whether it sits on
 * the type. Guid is looked up from the catalog by Name on every read.
 */
using System;

namespace BIMChecker.Core.Measures {
    public sealed class ModelParameter {
        public string Name { get; set; } = "";
        public string Label { get; set; } = "";
        public ModelParameterKind Kind { get; set; }
        public string Category { get; set; } = "";
        public string Group { get; set; } = "";
        public bool OnType { get; set; }
        public Guid Guid => ModelParameterCatalog.GuidFor(Name);
    }
}
