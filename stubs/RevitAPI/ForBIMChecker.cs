// Stand-in of the Revit API (Revit is not on this machine): the members the law-check add-in
// (004, Garnevia_BIMChecker) calls beyond the rest of the stand-in, written from its callers. Same
// plain behaviour: every element keeps its data in its JSON record (Element.Data), which is what
// the model file stores; there is no geometry engine.
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>The element's entity of this schema, or an invalid entity when it has none.</summary>
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) =>
            Data["entities"]?[schema.GUID.ToString()] is JObject stored
                ? new ExtensibleStorage.Entity(schema, (JObject)stored["fields"]?.DeepClone() ?? new JObject())
                : new ExtensibleStorage.Entity();
        /// <summary>Stores the entity in the element's record (replacing one of the same schema), so it is saved with the model.</summary>
        public void SetEntity(ExtensibleStorage.Entity entity)
        {
            if (entity?.Schema == null) throw new Exceptions.ArgumentException("The entity is not valid");
            if (Data["entities"] is not JObject all) all = new JObject();
            all[entity.Schema.GUID.ToString()] = new JObject { ["schema"] = entity.Schema.ToJson(), ["fields"] = entity.Fields.DeepClone() };
            Write("entities", all);
        }
    }

    public enum AttachmentType { Attachment, Overlay }
    public enum DuplicateTypeAction { Abort, UseDestinationTypes }

    public class DuplicateTypeNamesHandlerArgs
    {
        internal DuplicateTypeNamesHandlerArgs(IList<ElementId> typeIds) { TypeIds = typeIds; }
        internal IList<ElementId> TypeIds { get; }
    }
    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public class ModelCurve : CurveElement { }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    /// <summary>
    /// A registered schema. Schemas live for the session, as in the host; a schema stored with an
    /// entity in an open document is found again by its GUID after the model is reopened.
    /// </summary>
    public class Schema
    {
        static readonly Dictionary<Guid, Schema> Registered = new();
        internal Schema(Guid guid, string name, string vendor, string documentation, Dictionary<string, string> fields)
        { GUID = guid; SchemaName = name; VendorId = vendor; Documentation = documentation; FieldTypes = fields; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; }
        public string Documentation { get; }
        internal Dictionary<string, string> FieldTypes { get; }

        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID)) throw new Exceptions.ArgumentException("A schema with this GUID already exists");
                return Registered[schema.GUID] = schema;
            }
        }
        public static Schema Lookup(Guid guid)
        {
            lock (Registered) if (Registered.TryGetValue(guid, out var known)) return known;
            var documents = UI.UIHost.Current?.App.Documents ?? Enumerable.Empty<Document>();
            var stored = documents.SelectMany(d => d.Elements).Select(e => e.Data["entities"]?[guid.ToString()]?["schema"]).OfType<JObject>().FirstOrDefault();
            if (stored == null) return null;
            var schema = new Schema(guid, (string)stored["name"], (string)stored["vendor"], (string)stored["documentation"],
                ((JObject)stored["fields"] ?? new JObject()).Properties().ToDictionary(p => p.Name, p => (string)p.Value));
            lock (Registered) return Registered.TryGetValue(guid, out var raced) ? raced : Registered[guid] = schema;
        }
        internal JObject ToJson() => new()
        {
            ["name"] = SchemaName, ["vendor"] = VendorId, ["documentation"] = Documentation,
            ["fields"] = new JObject(FieldTypes.Select(f => new JProperty(f.Key, f.Value)))
        };
    }

    public class FieldBuilder
    {
        internal FieldBuilder(string name) { Name = name; }
        internal string Name { get; }
    }

    public class SchemaBuilder
    {
        readonly Guid _guid;
        readonly Dictionary<string, string> _fields = new();
        string _name, _vendor, _documentation;
        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { _vendor = vendorId; return this; }
        public SchemaBuilder SetDocumentation(string documentation) { _documentation = documentation; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        /// <summary>Simple fields of string, int, double, bool and Guid are kept.</summary>
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (fieldType != typeof(string) && fieldType != typeof(int) && fieldType != typeof(double) && fieldType != typeof(bool) && fieldType != typeof(Guid))
                throw new Exceptions.ArgumentException("Unsupported field type " + fieldType.Name);
            if (!_fields.TryAdd(fieldName, fieldType.Name)) throw new Exceptions.ArgumentException("Field " + fieldName + " already exists");
            return new FieldBuilder(fieldName);
        }
        public Schema Finish()
        {
            if (string.IsNullOrEmpty(_name)) throw new Exceptions.InvalidOperationException("The schema needs a name");
            return Schema.Register(new Schema(_guid, _name, _vendor, _documentation, new Dictionary<string, string>(_fields)));
        }
    }

    /// <summary>Field values of one schema; an entity made without a schema is invalid.</summary>
    public class Entity
    {
        internal Entity() { }
        internal Entity(Schema schema, JObject fields) { Schema = schema; Fields = fields; }
        public Entity(Schema schema) : this(schema ?? throw new ArgumentNullException(nameof(schema)), new JObject()) { }
        public Schema Schema { get; }
        internal JObject Fields { get; } = new();
        public bool IsValid() => Schema != null;
        public T Get<T>(string fieldName)
        {
            Check(fieldName);
            var value = Fields[fieldName];
            return value == null || value.Type == JTokenType.Null ? default : value.ToObject<T>();
        }
        public void Set<T>(string fieldName, T value)
        {
            Check(fieldName);
            if (typeof(T).Name != Schema.FieldTypes[fieldName]) throw new Exceptions.ArgumentException("Field " + fieldName + " is not of type " + typeof(T).Name);
            Fields[fieldName] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }
        void Check(string fieldName)
        {
            if (Schema == null) throw new Exceptions.InvalidOperationException("The entity is not valid");
            if (!Schema.FieldTypes.ContainsKey(fieldName)) throw new Exceptions.ArgumentException("No field named " + fieldName);
        }
    }
}
