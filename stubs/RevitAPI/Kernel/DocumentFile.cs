// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.ExtensibleStorage;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RevitAPIUI")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Revit.Async")]

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The stand-in's own document file form: a JSON file holding the document's identity and each
    /// element's class, ids, simple properties, location, stored parameter values and entities (of
    /// schemas registered in this process when the file is opened), its parameter bindings and, for a
    /// family document, its family (FamilyFile).
    /// </summary>
    internal static class DocumentFile
    {
        /// <summary>
        /// Files written here are JSON tagged with this format name, not Revit's binary .rvt or
        /// .rfa storage. A file saved by Revit therefore fails the check in ReadHeader, and Read
        /// rejects it with an ArgumentException.
        /// </summary>
        internal const string Format = "revit-stand-in-document";

        private static readonly Type[] SimpleTypes = { typeof(double), typeof(int), typeof(long), typeof(bool), typeof(string) };

        internal static void Write(Document document, string path)
        {
            var elements = new JsonArray();
            foreach (var element in document.GetElements())
                elements.Add(WriteElement(element));
            var root = new JsonObject
            {
                ["format"] = Format,
                ["version"] = 1,
                ["title"] = document.Title,
                ["creationGuid"] = document.CreationGUID.ToString(),
                ["isFamily"] = document.IsFamilyDocument,
                ["isWorkshared"] = document.IsWorkshared,
                ["centralPath"] = document.CentralPath,
                ["nextId"] = document.NextId,
                ["projectInformationId"] = document.ProjectInformation?.Id.Value,
                ["activeViewId"] = document.ActiveView?.Id.Value,
                ["bindings"] = WriteBindings(document),
                ["elements"] = elements,
            };
            if (document.IsFamilyDocument) root["family"] = FamilyFile.Write(FamilyFile.FromFamilyDocument(document));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>Reads the header only (BasicFileInfo.Extract); null when the file is not in this form.</summary>
        internal static JsonObject ReadHeader(string path)
        {
            try
            {
                var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
                return root?["format"]?.GetValue<string>() == Format ? root : null;
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                return null;
            }
        }

        internal static Document Read(Application application, string path, bool detach)
        {
            var root = ReadHeader(path)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"'{path}' is not a document file of this Revit stand-in.");
            var document = new Document
            {
                Application = application,
                PathName = detach ? string.Empty : path,
                Title = detach ? (root["title"]?.GetValue<string>() ?? Path.GetFileNameWithoutExtension(path)) + "_detached" : Path.GetFileNameWithoutExtension(path),
                CreationGUID = Guid.TryParse(root["creationGuid"]?.GetValue<string>(), out var guid) ? guid : Guid.NewGuid(),
                IsFamilyDocument = root["isFamily"]?.GetValue<bool>() ?? false,
                IsWorkshared = !detach && (root["isWorkshared"]?.GetValue<bool>() ?? false),
                CentralPath = root["centralPath"]?.GetValue<string>(),
            };
            var loaded = new List<KeyValuePair<Element, JsonObject>>();
            using (document.HostEdit())
            {
                foreach (var node in root["elements"]?.AsArray() ?? new JsonArray())
                {
                    if (node is not JsonObject json) continue;
                    var type = typeof(Element).Assembly.GetType(json["class"]?.GetValue<string>() ?? string.Empty);
                    if (type == null || !typeof(Element).IsAssignableFrom(type) || type.IsAbstract) continue;
                    var element = (Element)Activator.CreateInstance(type, nonPublic: true);
                    document.LoadElement(element, json["id"].GetValue<long>(), json["uniqueId"]?.GetValue<string>());
                    loaded.Add(new KeyValuePair<Element, JsonObject>(element, json));
                }
                foreach (var (element, json) in loaded.Select(p => (p.Key, p.Value)))
                    ReadElement(element, json);
                document.NextId = Math.Max(document.NextId, root["nextId"]?.GetValue<long>() ?? 0);
                if (root["projectInformationId"] is JsonNode info)
                    document.ProjectInformation = document.GetElement(new ElementId(info.GetValue<long>())) as ProjectInfo;
                if (document.ProjectInformation == null)
                    document.ProjectInformation = new ProjectInfo { Document = document };
                if (root["activeViewId"] is JsonNode view)
                    document.ActiveView = document.GetElement(new ElementId(view.GetValue<long>())) as View;
                ReadBindings(document, root["bindings"] as JsonArray);
                if (document.IsFamilyDocument && root["family"] is JsonObject family)
                {
                    var data = FamilyFile.Read(family);
                    data.Name = Path.GetFileNameWithoutExtension(path);
                    FamilyFile.Fill(document, data);
                }
            }
            return document;
        }

        /// <summary>Project and shared parameter bindings: definition (name, spec, GUID when shared), kind and categories.</summary>
        private static JsonArray WriteBindings(Document document)
        {
            var bindings = new JsonArray();
            var iterator = document.ParameterBindings?.ForwardIterator();
            while (iterator != null && iterator.MoveNext())
            {
                if (iterator.Current is not ElementBinding binding || iterator.Key == null) continue;
                bindings.Add(new JsonObject
                {
                    ["name"] = iterator.Key.Name,
                    ["spec"] = iterator.Key.GetDataType()?.TypeId,
                    ["guid"] = ((iterator.Key as ExternalDefinition)?.Guid ?? (iterator.Key as InternalDefinition)?.SharedGuid)?.ToString(),
                    ["kind"] = binding is TypeBinding ? "type" : "instance",
                    ["categories"] = new JsonArray((binding.Categories?.Cast<Category>() ?? Enumerable.Empty<Category>())
                        .Select(c => (JsonNode)c.Id.Value).ToArray()),
                });
            }
            return bindings;
        }

        private static void ReadBindings(Document document, JsonArray bindings)
        {
            foreach (var node in bindings ?? new JsonArray())
            {
                if (node is not JsonObject json) continue;
                var name = json["name"]?.GetValue<string>();
                var spec = new ForgeTypeId(json["spec"]?.GetValue<string>());
                Definition definition = Guid.TryParse(json["guid"]?.GetValue<string>(), out var guid)
                    ? new ExternalDefinition(new ExternalDefinitionCreationOptions(name, spec) { GUID = guid }, null)
                    : new InternalDefinition(name, spec, GroupTypeId.Data, ElementId.InvalidElementId, BuiltInParameter.INVALID);
                var categories = new CategorySet();
                foreach (var id in json["categories"]?.AsArray() ?? new JsonArray())
                    categories.Insert(Category.GetCategory(document, new ElementId(id.GetValue<long>())));
                Binding binding = json["kind"]?.GetValue<string>() == "type" ? new TypeBinding(categories) : new InstanceBinding(categories);
                // The parameter group is never written, so every binding reopens under the Data
                // group, where a Revit file keeps the group each parameter was bound with.
                document.ParameterBindings.Insert(definition, binding, GroupTypeId.Data);
            }
        }

        private static JsonObject WriteElement(Element element)
        {
            var json = new JsonObject
            {
                ["class"] = element.GetType().FullName,
                ["id"] = element.Id.Value,
                ["uniqueId"] = element.UniqueId,
                ["name"] = element.Name,
                ["typeId"] = element.GetTypeIdUnchecked().Value,
                ["category"] = element.ExplicitCategory?.Id.Value,
            };
            var props = new JsonObject();
            foreach (var property in PersistedProperties(element.GetType()))
            {
                var value = property.GetValue(element);
                var written = WriteValue(value);
                if (written != null) props[property.Name] = written;
            }
            json["props"] = props;
            // Only a bound Line or a placed point is saved as the location; an element on an arc
            // or other curve has no location curve written, so it is not restored, unlike Revit,
            // which keeps any location curve.
            switch (element.Location)
            {
                case LocationCurve { Curve: Line line } when line.IsBound:
                    json["line"] = new JsonArray(WriteValue(line.GetEndPoint(0)), WriteValue(line.GetEndPoint(1)));
                    break;
                case LocationPoint point when point.Point != null:
                    json["point"] = WriteValue(point.Point);
                    json["rotation"] = point.Rotation;
                    break;
            }
            var values = new JsonObject();
            foreach (var pair in element.StoredValues)
                if (WriteValue(pair.Value) is JsonNode node) values[pair.Key] = node;
            json["values"] = values;
            var named = new JsonObject();
            foreach (var pair in element.NamedParameters)
                named[pair.Key] = new JsonArray(pair.Value.Key.ToString(), pair.Value.Value);
            json["named"] = named;
            var entities = new JsonObject();
            foreach (var entity in element.Entities)
            {
                var fields = new JsonObject();
                foreach (var pair in EntityValues(entity))
                    if (WriteValue(pair.Value) is JsonNode node) fields[pair.Key] = node;
                entities[entity.Schema.GUID.ToString()] = fields;
            }
            foreach (var pending in element.PendingEntities)
            {
                var fields = new JsonObject();
                foreach (var pair in pending.Value)
                    if (WriteValue(pair.Value) is JsonNode node) fields[pair.Key] = node;
                entities[pending.Key.ToString()] = fields;
            }
            json["entities"] = entities;
            return json;
        }

        private static void ReadElement(Element element, JsonObject json)
        {
            element.SetNameUnchecked(json["name"]?.GetValue<string>());
            if (json["typeId"] is JsonNode typeId) element.ChangeTypeId(new ElementId(typeId.GetValue<long>()));
            if (json["category"] is JsonNode category)
                element.Category = Category.GetCategory(element.Document, new ElementId(category.GetValue<long>()));
            var props = json["props"] as JsonObject ?? new JsonObject();
            foreach (var property in PersistedProperties(element.GetType()))
            {
                if (!props.TryGetPropertyValue(property.Name, out var node) || node == null) continue;
                try
                {
                    property.SetValue(element, ReadValue(node, property.PropertyType));
                }
                catch (Exception ex) when (ex is TargetInvocationException || ex is ArgumentException || ex is InvalidOperationException || ex is FormatException)
                {
                    System.Diagnostics.Trace.TraceWarning($"[RevitAPI stand-in] {element.GetType().Name}.{property.Name} not restored: {ex.Message}");
                }
            }
            if (json["line"] is JsonArray line)
                element.Location = new LocationCurve(Line.CreateBound((XYZ)ReadValue(line[0], typeof(XYZ)), (XYZ)ReadValue(line[1], typeof(XYZ))));
            else if (json["point"] is JsonNode point)
                element.Location = new LocationPoint((XYZ)ReadValue(point, typeof(XYZ)), json["rotation"]?.GetValue<double>() ?? 0);
            foreach (var pair in json["named"] as JsonObject ?? new JsonObject())
                if (pair.Value is JsonArray spec && Enum.TryParse<StorageType>(spec[0]?.GetValue<string>(), out var storageType))
                    element.AddNamedParameter(pair.Key, storageType, null, spec[1]?.GetValue<bool>() ?? false);
            foreach (var pair in json["values"] as JsonObject ?? new JsonObject())
                element.SetStoredValue(pair.Key, ReadValue(pair.Value, null));
            foreach (var pair in json["entities"] as JsonObject ?? new JsonObject())
            {
                if (!Guid.TryParse(pair.Key, out var guid) || pair.Value is not JsonObject fields) continue;
                var values = fields.ToDictionary(f => f.Key, f => ReadValue(f.Value, null));
                var schema = Schema.Lookup(guid);
                if (schema != null) element.SetEntity(MakeEntity(schema, values));
                else element.AddPendingEntity(guid, values);
            }
        }

        /// <summary>Settable properties of simple types, declared by the element's own class (not Element's).</summary>
        private static IEnumerable<PropertyInfo> PersistedProperties(Type type)
        {
            for (var t = type; t != null && t != typeof(Element); t = t.BaseType)
                foreach (var property in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (property.GetIndexParameters().Length > 0 || property.GetGetMethod(true) == null || property.GetSetMethod(true) == null) continue;
                    var p = property.PropertyType;
                    // Only properties of these simple types, ElementId and XYZ are written, so
                    // collections, curves and other object-valued properties are not restored when
                    // the document reopens, unlike a Revit file, which keeps the whole element.
                    if (SimpleTypes.Contains(p) || p.IsEnum || p == typeof(ElementId) || p == typeof(XYZ)) yield return property;
                }
            foreach (var name in new[] { nameof(Element.LevelId), nameof(Element.OwnerViewId), nameof(Element.CreatedPhaseId), nameof(Element.DemolishedPhaseId), nameof(Element.Pinned) })
                yield return typeof(Element).GetProperty(name);
        }

        internal static Entity MakeEntity(Schema schema, IDictionary<string, object> values)
        {
            var entity = new Entity(schema);
            var fields = EntityValues(entity);
            foreach (var pair in values) fields[pair.Key] = pair.Value;
            return entity;
        }

        /// <summary>The entity's field values (the Data stand-in keeps them in a private dictionary).</summary>
        private static IDictionary<string, object> EntityValues(Entity entity) =>
            typeof(Entity).GetField("_values", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(entity) as IDictionary<string, object>
            ?? new Dictionary<string, object>();

        private static JsonNode WriteValue(object value) => value switch
        {
            null => null,
            double d => new JsonObject { ["t"] = "double", ["v"] = d },
            int i => new JsonObject { ["t"] = "int", ["v"] = i },
            long l => new JsonObject { ["t"] = "long", ["v"] = l },
            bool b => new JsonObject { ["t"] = "bool", ["v"] = b },
            string s => new JsonObject { ["t"] = "string", ["v"] = s },
            Enum e => new JsonObject { ["t"] = "enum", ["v"] = e.ToString() },
            ElementId id => new JsonObject { ["t"] = "id", ["v"] = id.Value },
            XYZ p => new JsonObject { ["t"] = "xyz", ["v"] = new JsonArray(p.X, p.Y, p.Z) },
            IEnumerable<string> list => new JsonObject { ["t"] = "strings", ["v"] = new JsonArray(list.Select(x => (JsonNode)x).ToArray()) },
            _ => null,
        };

        private static object ReadValue(JsonNode node, Type target)
        {
            if (node is not JsonObject json) return null;
            var v = json["v"];
            switch (json["t"]?.GetValue<string>())
            {
                case "double": return v.GetValue<double>();
                case "int": return v.GetValue<int>();
                case "long": return v.GetValue<long>();
                case "bool": return v.GetValue<bool>();
                case "string": return v.GetValue<string>();
                case "enum": return target != null && target.IsEnum ? Enum.Parse(target, v.GetValue<string>()) : v.GetValue<string>();
                case "id": return new ElementId(v.GetValue<long>());
                case "xyz":
                    var a = v.AsArray();
                    return new XYZ(a[0].GetValue<double>(), a[1].GetValue<double>(), a[2].GetValue<double>());
                case "strings": return v.AsArray().Select(x => x?.GetValue<string>()).ToList();
                default: return null;
            }
        }
    }
}
