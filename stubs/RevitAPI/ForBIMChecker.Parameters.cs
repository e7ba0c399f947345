// Stand-in of the Revit API (Revit is not on this machine): shared parameter files and parameter
// bindings as the law-check add-in (004) calls them, written from its callers. The shared
// parameter file is a text file with the column rows the caller writes (*GROUP ID NAME, *PARAM
// GUID NAME DATATYPE ...); a binding is kept in the project information record ("bindings") and
// adds an empty parameter to every element of the bound categories.
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;
    public partial class Application
    {
        public string SharedParametersFilename { get; set; } = "";
        public DefinitionFile OpenSharedParameterFile() =>
            File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;
        public Creation.Application Create => new();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    public class Application
    {
        public CategorySet NewCategorySet() => new();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new(categories);
        public TypeBinding NewTypeBinding(CategorySet categories) => new(categories);
    }
}

namespace Autodesk.Revit.DB
{
    public class CategorySet : IEnumerable<Category>
    {
        internal readonly List<Category> Items = new();
        public bool Insert(Category category) { if (Contains(category)) return false; Items.Add(category); return true; }
        public bool Contains(Category category) => Items.Any(c => c.BuiltInCategory == category.BuiltInCategory);
        public int Size => Items.Count;
        public IEnumerator<Category> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public abstract class Binding { }
    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; }
    }
    public class InstanceBinding : ElementBinding { public InstanceBinding(CategorySet categories) : base(categories) { } }
    public class TypeBinding : ElementBinding { public TypeBinding(CategorySet categories) : base(categories) { } }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid, string description) : base(name, spec) { GUID = guid; Description = description; }
        public Guid GUID { get; }
        public string Description { get; }
    }
    public class ExternalDefinitionCreationOptions : IDisposable
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; }
        public ForgeTypeId Type { get; }
        public Guid GUID { get; set; } = Guid.NewGuid();
        public string Description { get; set; } = "";
        public bool UserModifiable { get; set; } = true;
        public void Dispose() { }
    }

    /// <summary>The shared parameter file, read on open and written on each new group or definition.</summary>
    public class DefinitionFile
    {
        internal readonly string Path;
        internal readonly List<(int id, string name)> GroupRows = new();
        internal readonly List<string[]> ParamRows = new();
        internal DefinitionFile(string path)
        {
            Path = path;
            foreach (var line in File.ReadAllLines(path))
            {
                var cells = line.Split('\t');
                if (cells[0] == "GROUP" && cells.Length >= 3) GroupRows.Add((int.Parse(cells[1]), cells[2]));
                else if (cells[0] == "PARAM" && cells.Length >= 6) ParamRows.Add(cells);
            }
        }
        public string Filename => Path;
        public DefinitionGroups Groups => new(this);
    }
    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        readonly DefinitionFile _file;
        internal DefinitionGroups(DefinitionFile file) { _file = file; }
        public DefinitionGroup this[string name] => _file.GroupRows.Any(g => g.name == name) ? new DefinitionGroup(_file, _file.GroupRows.First(g => g.name == name).id, name) : null;
        public DefinitionGroup Create(string name)
        {
            if (this[name] != null) throw new Exceptions.ArgumentException("A group named " + name + " already exists");
            var id = _file.GroupRows.Count == 0 ? 1 : _file.GroupRows.Max(g => g.id) + 1;
            _file.GroupRows.Add((id, name));
            File.AppendAllText(_file.Path, $"GROUP\t{id}\t{name}\r\n");
            return new DefinitionGroup(_file, id, name);
        }
        public IEnumerator<DefinitionGroup> GetEnumerator() => _file.GroupRows.Select(g => new DefinitionGroup(_file, g.id, g.name)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, int id, string name) { File = file; Id = id; Name = name; }
        internal DefinitionFile File { get; }
        internal int Id { get; }
        public string Name { get; }
        public Definitions Definitions => new(this);
    }
    public class Definitions : IEnumerable<Definition>
    {
        readonly DefinitionGroup _group;
        internal Definitions(DefinitionGroup group) { _group = group; }
        IEnumerable<ExternalDefinition> All() => _group.File.ParamRows.Where(r => r[5] == _group.Id.ToString())
            .Select(r => new ExternalDefinition(r[2], new ForgeTypeId(r[3]), Guid.Parse(r[1]), r.Length > 7 ? r[7] : ""));
        public Definition this[string name] => All().FirstOrDefault(d => d.Name == name);
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (this[options.Name] != null) throw new Exceptions.ArgumentException("A definition named " + options.Name + " already exists");
            var row = new[] { "PARAM", options.GUID.ToString(), options.Name, options.Type.TypeId, "", _group.Id.ToString(), "1", options.Description ?? "", options.UserModifiable ? "1" : "0", "0" };
            _group.File.ParamRows.Add(row);
            System.IO.File.AppendAllText(_group.File.Path, string.Join("\t", row) + "\r\n");
            return this[options.Name];
        }
        public IEnumerator<Definition> GetEnumerator() => All().Cast<Definition>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A bound shared parameter of the project.</summary>
    public class SharedParameterElement : Element
    {
        public Guid GuidValue => Guid.Parse((string)Data["guid"]);
    }

    /// <summary>The project's parameter bindings, kept as SharedParameterElement records with their categories.</summary>
    public class BindingMap : IEnumerable<Binding>
    {
        readonly Document _doc;
        internal BindingMap(Document doc) { _doc = doc; }
        IEnumerable<SharedParameterElement> Bound() => _doc.Elements.OfType<SharedParameterElement>();
        static ElementBinding BindingOf(SharedParameterElement p)
        {
            var set = new CategorySet();
            foreach (var c in (p.Data["categories"] as JArray ?? new JArray()).Select(x => Category.Of((string)x)).Where(c => c != null)) set.Insert(c);
            return (bool?)p.Data["on_type"] == true ? new TypeBinding(set) : new InstanceBinding(set);
        }
        static Definition DefinitionOf(SharedParameterElement p) => new ExternalDefinition(p.Name, new ForgeTypeId((string)p.Data["spec"]), p.GuidValue, "");
        public Binding this[Definition definition] => Bound().FirstOrDefault(p => p.Name == definition.Name) is SharedParameterElement p ? BindingOf(p) : null;
        public int Size => Bound().Count();
        /// <summary>
        /// The groupTypeId argument is ignored in this stub, unlike Revit, which shows the bound
        /// parameter under that group in the element properties.
        /// </summary>
        public bool Insert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            if (Bound().Any(p => p.Name == definition.Name) || binding is not ElementBinding b || definition is not ExternalDefinition d) return false;
            _doc.Add<SharedParameterElement>(new JObject { ["name"] = d.Name, ["guid"] = d.GUID.ToString(), ["spec"] = d.GetDataType().TypeId, ["on_type"] = binding is TypeBinding, ["categories"] = new JArray(b.Categories.Select(c => c.BuiltInCategory.ToString())) });
            Apply(d, b);
            return true;
        }
        /// <summary>
        /// The groupTypeId argument is ignored here too. Apply only adds the parameter to elements
        /// that lack it, so elements of categories dropped from the new binding keep their
        /// parameter. Revit instead removes the parameter from the elements of categories no longer
        /// bound.
        /// </summary>
        public bool ReInsert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            if (Bound().FirstOrDefault(p => p.Name == definition.Name) is not SharedParameterElement p || binding is not ElementBinding b) return false;
            p.Write("categories", new JArray(b.Categories.Select(c => c.BuiltInCategory.ToString())));
            p.Write("on_type", binding is TypeBinding);
            Apply((ExternalDefinition)DefinitionOf(p), b);
            return true;
        }
        /// <summary>Every element (or type) of a bound category gets the parameter, empty until set.</summary>
        void Apply(ExternalDefinition d, ElementBinding b)
        {
            var storage = d.GetDataType() == SpecTypeId.String.Text ? "String" : d.GetDataType() == SpecTypeId.Boolean.YesNo || d.GetDataType() == SpecTypeId.Int.Integer ? "Integer" : "Double";
            foreach (var e in _doc.Elements.Where(e => (e is ElementType) == (b is TypeBinding) && e.Category != null && b.Categories.Contains(e.Category)))
                if (e.Params?[d.Name] == null)
                {
                    _doc.Edit();
                    e.Default(d.Name, new JObject { ["value"] = null, ["storage"] = storage, ["spec"] = d.GetDataType().TypeId.Replace("spec:", ""), ["guid"] = d.GUID.ToString(), ["name"] = d.Name });
                }
        }
        public DefinitionBindingMapIterator ForwardIterator() => new(Bound().Select(p => (DefinitionOf(p), (Binding)BindingOf(p))).ToList());
        public IEnumerator<Binding> GetEnumerator() => Bound().Select(p => (Binding)BindingOf(p)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class DefinitionBindingMapIterator
    {
        readonly List<(Definition key, Binding value)> _items;
        int _at = -1;
        internal DefinitionBindingMapIterator(List<(Definition, Binding)> items) { _items = items; }
        public bool MoveNext() => ++_at < _items.Count;
        public Definition Key => _items[_at].key;
        public Binding Current => _items[_at].value;
        public void Reset() => _at = -1;
    }
}
