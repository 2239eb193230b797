// Stands in for the Revit API (family files and family loading) so that the add-in builds and runs without Revit.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A family as the stand-in's plain family file holds it: name, category, parameters and types.</summary>
    internal sealed class FamilyData
    {
        internal string Name { get; set; } = string.Empty;
        internal BuiltInCategory Category { get; set; } = BuiltInCategory.INVALID;
        /// <summary>The placement the file names ("placement"), else the one its category implies.</summary>
        internal FamilyPlacementType? Placement { get; set; }
        internal Structure.StructuralMaterialType StructuralMaterial { get; set; }
        /// <summary>Placement points of an adaptive family ("adaptivePoints").</summary>
        internal int AdaptivePoints { get; set; }
        internal List<FamilyParameterData> Parameters { get; } = new List<FamilyParameterData>();
        internal List<FamilyTypeData> Types { get; } = new List<FamilyTypeData>();
    }

    /// <summary>One parameter of a family: name, shared GUID (if shared), spec and instance flag.</summary>
    internal sealed class FamilyParameterData
    {
        internal string Name { get; set; } = string.Empty;
        internal Guid? Guid { get; set; }
        internal string Spec { get; set; } = string.Empty;
        internal bool IsInstance { get; set; }
        internal StorageType StorageType => Parameter.StorageFor(new ForgeTypeId(Spec));

        /// <summary>One line of a family's or type's parameter list: name, GUID, spec, instance flag, tab-separated.</summary>
        internal string ToLine() => string.Join("\t", Name, Guid?.ToString() ?? string.Empty, Spec, IsInstance ? "1" : "0");

        internal static FamilyParameterData FromLine(string line)
        {
            var parts = line.Split('\t');
            return new FamilyParameterData
            {
                Name = parts[0],
                Guid = parts.Length > 1 && System.Guid.TryParse(parts[1], out var g) ? g : (Guid?)null,
                Spec = parts.Length > 2 ? parts[2] : string.Empty,
                IsInstance = parts.Length > 3 && parts[3] == "1",
            };
        }

        /// <summary>The parameter list kept on a loaded family as one string (so that the document file form keeps it).</summary>
        internal static string Join(IEnumerable<FamilyParameterData> parameters) => string.Join("\n", parameters.Select(p => p.ToLine()));

        internal static List<FamilyParameterData> Split(string text) =>
            string.IsNullOrEmpty(text) ? new List<FamilyParameterData>() : text.Split('\n').Where(l => l.Length > 0).Select(FromLine).ToList();

        /// <summary>A parameter of this definition on the element, stored on the element under its GUID or name.</summary>
        internal Parameter On(Element element) => Guid is Guid guid
            ? Parameter.Bound(element, SharedDefinition(Name, guid, Spec))
            : null;

        private static readonly ConcurrentDictionary<Guid, ExternalDefinition> SharedDefinitions = new ConcurrentDictionary<Guid, ExternalDefinition>();

        internal static ExternalDefinition SharedDefinition(string name, Guid guid, string spec) =>
            SharedDefinitions.GetOrAdd(guid, _ => new ExternalDefinition(new ExternalDefinitionCreationOptions(name, new ForgeTypeId(spec)) { GUID = guid }, null));

        /// <summary>The key under which an element stores this parameter's value.</summary>
        internal string Key => Guid is Guid guid ? "guid:" + guid : "name:" + Name;
    }

    /// <summary>One type of a family and its parameter values.</summary>
    internal sealed class FamilyTypeData
    {
        internal string Name { get; set; } = string.Empty;
        internal Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// The plain family file (a document file whose "family" part names the family, its category,
    /// parameters and types), loading a family into a document, and family documents made from it.
    /// </summary>
    internal static class FamilyFile
    {
        /// <summary>The family a file describes; a document file without a family part gives a family named after the file.</summary>
        internal static FamilyData ReadFile(string path)
        {
            var root = DocumentFile.ReadHeader(path)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"'{path}' is not a family file of this Revit stand-in.");
            if (root["isFamily"]?.GetValue<bool>() != true)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"'{path}' is not a family file.");
            var data = Read(root["family"] as JsonObject);
            data.Name = Path.GetFileNameWithoutExtension(path);
            return data;
        }

        internal static FamilyData Read(JsonObject json)
        {
            var data = new FamilyData();
            if (json == null) return data;
            data.Name = json["name"]?.GetValue<string>() ?? string.Empty;
            if (Enum.TryParse<BuiltInCategory>(json["category"]?.GetValue<string>(), out var category)) data.Category = category;
            if (Enum.TryParse<FamilyPlacementType>(json["placement"]?.GetValue<string>(), out var placement)) data.Placement = placement;
            if (Enum.TryParse<Structure.StructuralMaterialType>(json["structuralMaterial"]?.GetValue<string>(), out var material)) data.StructuralMaterial = material;
            data.AdaptivePoints = json["adaptivePoints"]?.GetValue<int>() ?? 0;
            foreach (var node in json["parameters"]?.AsArray() ?? new JsonArray())
            {
                if (node is not JsonObject p) continue;
                data.Parameters.Add(new FamilyParameterData
                {
                    Name = p["name"]?.GetValue<string>() ?? string.Empty,
                    Guid = Guid.TryParse(p["guid"]?.GetValue<string>(), out var guid) ? guid : (Guid?)null,
                    Spec = p["spec"]?.GetValue<string>() ?? string.Empty,
                    IsInstance = p["isInstance"]?.GetValue<bool>() ?? false,
                });
            }
            foreach (var node in json["types"]?.AsArray() ?? new JsonArray())
            {
                if (node is not JsonObject t) continue;
                var type = new FamilyTypeData { Name = t["name"]?.GetValue<string>() ?? string.Empty };
                foreach (var pair in t["values"] as JsonObject ?? new JsonObject())
                {
                    var parameter = data.Parameters.FirstOrDefault(p => p.Name == pair.Key);
                    var value = ReadValue(pair.Value, parameter?.StorageType ?? StorageType.Double);
                    if (value != null) type.Values[pair.Key] = value;
                }
                data.Types.Add(type);
            }
            return data;
        }

        internal static JsonObject Write(FamilyData data) => new JsonObject
        {
            ["name"] = data.Name,
            ["category"] = data.Category == BuiltInCategory.INVALID ? null : data.Category.ToString(),
            ["placement"] = data.Placement?.ToString(),
            ["structuralMaterial"] = data.StructuralMaterial == Structure.StructuralMaterialType.Undefined ? null : data.StructuralMaterial.ToString(),
            ["adaptivePoints"] = data.AdaptivePoints == 0 ? null : data.AdaptivePoints,
            ["parameters"] = new JsonArray(data.Parameters.Select(p =>
            {
                var json = new JsonObject { ["name"] = p.Name };
                if (p.Guid is Guid guid) json["guid"] = guid.ToString();
                json["spec"] = p.Spec;
                json["isInstance"] = p.IsInstance;
                return (JsonNode)json;
            }).ToArray()),
            ["types"] = new JsonArray(data.Types.Select(t =>
            {
                var values = new JsonObject();
                foreach (var pair in t.Values) values[pair.Key] = WriteValue(pair.Value);
                return (JsonNode)new JsonObject { ["name"] = t.Name, ["values"] = values };
            }).ToArray()),
        };

        private static object ReadValue(JsonNode node, StorageType storageType)
        {
            if (node is not JsonValue value) return null;
            try
            {
                switch (storageType)
                {
                    case StorageType.Integer:
                        return value.TryGetValue<bool>(out var b) ? (b ? 1 : 0) : (int)Math.Round(value.GetValue<double>());
                    case StorageType.String:
                        return value.TryGetValue<string>(out var s) ? s : value.ToJsonString();
                    case StorageType.ElementId:
                        return new ElementId((long)value.GetValue<double>());
                    default:
                        return value.TryGetValue<string>(out var text)
                            ? (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (object)null)
                            : value.GetValue<double>();
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException)
            {
                return null;
            }
        }

        private static JsonNode WriteValue(object value) => value switch
        {
            double d => JsonValue.Create(d),
            int i => JsonValue.Create(i),
            string s => JsonValue.Create(s),
            ElementId id => JsonValue.Create(id.Value),
            _ => null,
        };

        // ---- families in a project (or another family) document ----

        /// <summary>
        /// Loads the family into the document: a new family with one symbol per type, or, when a family of that
        /// name is there and the options agree, the file's types and (if asked) values over the loaded ones.
        /// </summary>
        internal static bool Load(Document target, FamilyData data, IFamilyLoadOptions options, out Family family)
        {
            family = null;
            if (string.IsNullOrEmpty(data.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family has no name.");
            var existing = target.GetElements().OfType<Family>().FirstOrDefault(f => string.Equals(f.Name, data.Name, StringComparison.OrdinalIgnoreCase));
            bool overwriteValues = true;
            if (existing != null)
            {
                bool inUse = target.GetElements().OfType<FamilyInstance>().Any(i => i.Symbol?.FamilyId == existing.Id);
                if (options == null || !options.OnFamilyFound(inUse, out overwriteValues)) return false;
            }
            using (target.IsModifiable ? null : target.HostEdit())
            {
                family = existing ?? new Family { Document = target };
                family.SetNameUnchecked(data.Name);
                family.FamilyCategoryId = data.Category == BuiltInCategory.INVALID ? ElementId.InvalidElementId : new ElementId(data.Category);
                family.FamilyPlacementType = data.Placement ?? Family.PlacementFor(data.Category);
                family.StructuralMaterialType = data.StructuralMaterial;
                family.AdaptivePointCount = data.AdaptivePoints;
                family.ParameterList = FamilyParameterData.Join(data.Parameters);
                var symbols = family.GetFamilySymbolIds().Select(target.GetElement).OfType<FamilySymbol>().ToList();
                var types = data.Types.Count > 0 ? data.Types : new List<FamilyTypeData> { new FamilyTypeData { Name = data.Name } };
                foreach (var type in types)
                {
                    var symbol = symbols.FirstOrDefault(s => s.Name == type.Name);
                    bool isNew = symbol == null;
                    if (isNew)
                    {
                        symbol = new FamilySymbol { Document = target, FamilyName = data.Name, FamilyId = family.Id };
                        symbol.SetNameUnchecked(type.Name);
                    }
                    symbol.FamilyName = data.Name;
                    if (data.Category != BuiltInCategory.INVALID) symbol.Category = Category.GetCategory(target, data.Category);
                    foreach (var parameter in data.Parameters)
                    {
                        type.Values.TryGetValue(parameter.Name, out var value);
                        if (parameter.IsInstance)
                        {
                            if (value != null && (isNew || overwriteValues)) symbol.SetStoredValue("default:" + parameter.Name, value);
                            continue;
                        }
                        if (parameter.Guid == null && !symbol.NamedParameters.Any(p => p.Key == parameter.Name))
                            symbol.AddNamedParameter(parameter.Name, parameter.StorageType);
                        if (value != null && (isNew || overwriteValues || symbol.GetStoredValue(parameter.Key) == null))
                            symbol.SetStoredValue(parameter.Key, value);
                    }
                }
            }
            System.Diagnostics.Trace.TraceInformation($"[RevitAPI stand-in] family '{data.Name}' {(existing == null ? "loaded" : "reloaded")} into '{target.Title}' with {Math.Max(1, data.Types.Count)} type(s).");
            return true;
        }

        /// <summary>A loaded family as data: its parameter list and one type per symbol with the symbol's values.</summary>
        internal static FamilyData FromLoadedFamily(Family family)
        {
            var data = new FamilyData
            {
                Name = family.Name,
                Category = family.FamilyCategory?.BuiltInCategory ?? BuiltInCategory.INVALID,
                Placement = family.FamilyPlacementType,
                StructuralMaterial = family.StructuralMaterialType,
                AdaptivePoints = family.AdaptivePointCount,
            };
            data.Parameters.AddRange(FamilyParameterData.Split(family.ParameterList));
            foreach (var symbol in family.GetFamilySymbolIds().Select(family.Document.GetElement).OfType<FamilySymbol>().OrderBy(s => s.Id))
            {
                var type = new FamilyTypeData { Name = symbol.Name };
                foreach (var parameter in data.Parameters)
                {
                    var value = symbol.GetStoredValue(parameter.IsInstance ? "default:" + parameter.Name : parameter.Key);
                    if (value != null) type.Values[parameter.Name] = value;
                }
                data.Types.Add(type);
            }
            return data;
        }

        // ---- family documents ----

        /// <summary>Gives a family document the family's name, category, parameters and types (the first type current).</summary>
        internal static void Fill(Document document, FamilyData data)
        {
            using (document.IsModifiable ? null : document.HostEdit())
            {
                var owner = document.OwnerFamily;
                owner.SetNameUnchecked(data.Name);
                owner.FamilyCategoryId = data.Category == BuiltInCategory.INVALID ? ElementId.InvalidElementId : new ElementId(data.Category);
                owner.FamilyPlacementType = data.Placement ?? Family.PlacementFor(data.Category);
                owner.StructuralMaterialType = data.StructuralMaterial;
                owner.AdaptivePointCount = data.AdaptivePoints;
                owner.ParameterList = FamilyParameterData.Join(data.Parameters);
            }
            var manager = document.FamilyManager;
            var parameters = new Dictionary<string, FamilyParameter>();
            foreach (var p in data.Parameters)
            {
                if (manager.get_Parameter(p.Name) is FamilyParameter present)
                {
                    parameters[p.Name] = present;
                    continue;
                }
                var parameter = p.Guid is Guid guid
                    ? manager.AddParameter(FamilyParameterData.SharedDefinition(p.Name, guid, p.Spec), GroupTypeId.Data, p.IsInstance)
                    : manager.AddParameter(p.Name, GroupTypeId.Data, new ForgeTypeId(p.Spec), p.IsInstance);
                parameter.StorageType = p.StorageType;
                parameters[p.Name] = parameter;
            }
            FamilyType first = null;
            foreach (var t in data.Types)
            {
                var type = manager.Types.Cast<FamilyType>().FirstOrDefault(x => x.Name == t.Name) ?? manager.NewType(t.Name);
                manager.CurrentType = type;
                first ??= type;
                foreach (var pair in t.Values)
                {
                    if (!parameters.TryGetValue(pair.Key, out var parameter)) continue;
                    switch (pair.Value)
                    {
                        case double d: manager.Set(parameter, d); break;
                        case int i: manager.Set(parameter, i); break;
                        case string s: manager.Set(parameter, s); break;
                        case ElementId id: manager.Set(parameter, id); break;
                    }
                }
            }
            if (first != null) manager.CurrentType = first;
        }

        /// <summary>A family document's family as data (named after the document's title).</summary>
        internal static FamilyData FromFamilyDocument(Document document)
        {
            var owner = document.OwnerFamily;
            var name = Path.GetFileNameWithoutExtension(document.Title ?? string.Empty);
            var data = new FamilyData
            {
                Name = string.IsNullOrEmpty(name) ? owner?.Name ?? string.Empty : name,
                Category = owner?.FamilyCategory?.BuiltInCategory ?? BuiltInCategory.INVALID,
                Placement = owner?.FamilyPlacementType,
                StructuralMaterial = owner?.StructuralMaterialType ?? Structure.StructuralMaterialType.Undefined,
                AdaptivePoints = owner?.AdaptivePointCount ?? 0,
            };
            var manager = document.FamilyManager;
            foreach (var p in manager.GetParameters())
            {
                data.Parameters.Add(new FamilyParameterData
                {
                    Name = p.Definition?.Name ?? string.Empty,
                    Guid = p.IsShared ? p.GUID : (Guid?)null,
                    Spec = p.Definition?.GetDataType()?.TypeId ?? string.Empty,
                    IsInstance = p.IsInstance,
                });
            }
            foreach (FamilyType t in manager.Types)
            {
                var type = new FamilyTypeData { Name = t.Name };
                foreach (var p in manager.GetParameters())
                {
                    if (!t.HasValue(p) || p.Definition == null) continue;
                    var value = (object)t.AsDouble(p) ?? (object)t.AsInteger(p) ?? (object)t.AsString(p) ?? t.AsElementId(p);
                    if (value != null) type.Values[p.Definition.Name] = value;
                }
                data.Types.Add(type);
            }
            return data;
        }

        /// <summary>Opens a loaded family as a new family document of the application (Document.EditFamily).</summary>
        internal static Document Edit(Document project, Family family)
        {
            if (family == null || !family.IsValidObject || family.Document != project)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not a loaded family of this document.");
            if (project.IsModifiable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A family cannot be edited while the document has an open transaction.");
            if (family.IsInPlace)
                throw new Autodesk.Revit.Exceptions.ArgumentException("An in-place family cannot be edited this way.");
            var application = project.Application
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document belongs to no application.");
            var document = application.NewDocument(family.Name, isFamily: true);
            Fill(document, FromLoadedFamily(family));
            return document;
        }

        /// <summary>The part atom (Atom XML) Revit writes for a family file: title, category and one part per type with its values.</summary>
        internal static void WritePartAtom(string familyFilePath, string xmlFilePath)
        {
            var data = ReadFile(familyFilePath);
            XNamespace atom = "http://www.w3.org/2005/Atom";
            XNamespace partAtom = "urn:schemas-autodesk-com:partatom";
            var entry = new XElement(atom + "entry",
                new XAttribute(XNamespace.Xmlns + "A", partAtom.NamespaceName),
                new XElement(atom + "title", data.Name));
            if (data.Category != BuiltInCategory.INVALID)
                entry.Add(new XElement(atom + "category", new XElement(atom + "term", data.Category.ToString())));
            var family = new XElement(partAtom + "family", new XAttribute("type", "user"));
            foreach (var type in data.Types)
            {
                var part = new XElement(partAtom + "part", new XAttribute("type", "user"), new XElement(atom + "title", type.Name));
                foreach (var pair in type.Values)
                    if (IsXmlName(pair.Key))
                        part.Add(new XElement(partAtom + pair.Key, Convert.ToString(pair.Value, CultureInfo.InvariantCulture)));
                family.Add(part);
            }
            entry.Add(family);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(xmlFilePath)));
            new XDocument(entry).Save(xmlFilePath);
        }

        private static bool IsXmlName(string name)
        {
            try
            {
                System.Xml.XmlConvert.VerifyName(name);
                return true;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }
    }
}
