// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System.Globalization;
using System.Text;

namespace Autodesk.Revit.DB
{
    public class TableView : View
    {
        internal TableView() { }
    }

    /// <summary>A schedule: its definition is plain data; the table body is computed from it by <see cref="ScheduleTable"/>.</summary>
    public class ViewSchedule : TableView
    {
        internal ViewSchedule()
        {
            Definition = new ScheduleDefinition { Owner = this };
        }

        public ScheduleDefinition Definition { get; }

        /// <summary>The definition as text (so that the document file form keeps it).</summary>
        internal string DefinitionText
        {
            get => Definition.ToText();
            set => Definition.FromText(value);
        }

        public bool IsInternalKeynoteSchedule { get; internal set; }
        public bool IsTitleblockRevisionSchedule { get; internal set; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => Create(document, categoryId, "Schedule");
        /// <summary>
        /// Key schedules and material takeoffs differ from a plain schedule only in their name
        /// here; in Revit a key schedule lists key rows rather than model elements, and a takeoff
        /// lists material quantities.
        /// </summary>
        public static ViewSchedule CreateKeySchedule(Document document, ElementId categoryId) => Create(document, categoryId, "Key Schedule");
        public static ViewSchedule CreateMaterialTakeoff(Document document, ElementId categoryId) => Create(document, categoryId, "Material Takeoff");

        /// <summary>A schedule of the category, named "&lt;Category&gt; Schedule" (numbered when that name is taken).</summary>
        private static ViewSchedule Create(Document document, ElementId categoryId, string kind)
        {
            // A null category id is taken like the invalid id and gives a multi-category schedule;
            // Revit throws for a null argument.
            var category = categoryId == null || categoryId == ElementId.InvalidElementId ? null : Category.GetCategory(document, categoryId);
            if (categoryId != null && categoryId != ElementId.InvalidElementId && category == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The category {categoryId} cannot be scheduled.");
            var schedule = new ViewSchedule { Document = document, ViewType = ViewType.Schedule };
            schedule.Definition.CategoryId = categoryId ?? ElementId.InvalidElementId;
            string baseName = (category?.Name ?? "Multi-Category") + " " + kind;
            string name = baseName;
            for (int n = 2; document.GetElements().OfType<ViewSchedule>().Any(s => !ReferenceEquals(s, schedule) && s.Name == name); n++)
                name = baseName + " " + n;
            schedule.SetNameUnchecked(name);
            return schedule;
        }

        public TableData GetTableData() => new TableData(this);

        /// <summary>The text of a body cell: row 0 holds the column headings, then the rows of the table.</summary>
        public string GetCellText(SectionType sectionType, int row, int column)
        {
            CheckValid();
            // The section type is ignored, and the body is always read; Revit reads the section
            // that is asked for.
            var rows = ScheduleTable.Body(this);
            if (row < 0 || row >= rows.Count || column < 0 || column >= ScheduleTable.Columns(this).Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The cell ({row}, {column}) is outside the table.");
            return rows[row][column];
        }

        /// <summary>Writes the schedule as delimited text: its title, then the body rows (headings first), each cell quoted.</summary>
        public void Export(string folder, string name, ViewScheduleExportOptions options)
        {
            CheckValid();
            if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The folder '{folder}' does not exist.");
            if (string.IsNullOrWhiteSpace(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The file name is empty.");
            var delimiter = options?.FieldDelimiter ?? "\t";
            var text = new StringBuilder();
            text.Append(Quote(Name)).Append("\r\n");
            foreach (var row in ScheduleTable.Body(this))
                text.Append(string.Join(delimiter, row.Select(Quote))).Append("\r\n");
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, name), text.ToString());
        }

        private static string Quote(string cell) => "\"" + (cell ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }

    public class ViewScheduleExportOptions : APIObject
    {
        public string FieldDelimiter { get; set; } = "\t";
    }

    public class TableData : APIObject
    {
        private readonly ViewSchedule _schedule;

        internal TableData(ViewSchedule schedule) => _schedule = schedule;

        /// <summary>
        /// The section type is ignored here as well, so every section reports the body's row and
        /// column counts.
        /// </summary>
        public TableSectionData GetSectionData(SectionType sectionType) => new TableSectionData
        {
            NumberOfRows = ScheduleTable.Body(_schedule).Count,
            NumberOfColumns = ScheduleTable.Columns(_schedule).Count,
        };
    }

    public class TableSectionData : APIObject
    {
        public int NumberOfRows { get; internal set; }
        public int NumberOfColumns { get; internal set; }
    }

    /// <summary>Fields, filters and sort/group entries of a schedule, in order.</summary>
    public class ScheduleDefinition : APIObject
    {
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private readonly List<ScheduleFilter> _filters = new List<ScheduleFilter>();
        private readonly List<ScheduleSortGroupField> _sortGroupFields = new List<ScheduleSortGroupField>();
        private int _nextFieldId;

        internal ViewSchedule Owner { get; set; }
        internal IReadOnlyList<ScheduleField> Fields => _fields;
        internal IReadOnlyList<ScheduleFilter> Filters => _filters;
        internal IReadOnlyList<ScheduleSortGroupField> SortGroupFields => _sortGroupFields;

        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public bool IsItemized { get; set; } = true;
        public bool ShowGrandTotal { get; set; }

        /// <summary>Count, family and type, then every parameter that the category's elements (or their types) carry,
        /// by name; with no such element, the common identity parameters.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var fields = new List<SchedulableField>
            {
                new SchedulableField { Name = "Count", Kind = ScheduleFieldKind.Count },
                new SchedulableField { Name = "Family and Type", Kind = ScheduleFieldKind.FamilyAndType },
                new SchedulableField { Name = "Family", Kind = ScheduleFieldKind.Family },
                new SchedulableField { Name = "Type", Kind = ScheduleFieldKind.Type },
            };
            var seen = new HashSet<string>(fields.Select(f => f.Name));
            // The fields come from the elements and types that are in the document now, so a
            // category with no elements offers only the fixed fields and the four identity
            // parameters below; Revit lists every parameter that applies to the category, whether
            // or not any element exists.
            var elements = ScheduleTable.Elements(Owner, filtered: false).ToList();
            var sources = elements.Concat(elements.Select(e => e.Document.GetElement(e.GetTypeId())).Where(t => t != null).Distinct()).ToList();
            foreach (var element in sources)
                foreach (Parameter parameter in element.Parameters)
                {
                    var name = parameter.Definition?.Name;
                    if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
                    fields.Add(new SchedulableField { Name = name, ParameterId = parameter.Id ?? ElementId.InvalidElementId });
                }
            if (elements.Count == 0)
                foreach (var (bip, name) in new[]
                {
                    (BuiltInParameter.ALL_MODEL_MARK, "Mark"), (BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments"),
                    (BuiltInParameter.ALL_MODEL_TYPE_MARK, "Type Mark"), (BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, "Type Comments"),
                })
                    if (seen.Add(name)) fields.Add(new SchedulableField { Name = name, ParameterId = new ElementId(bip) });
            return fields;
        }

        public int GetFieldCount() => _fields.Count;

        public ScheduleField GetField(int index)
        {
            if (index < 0 || index >= _fields.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"There is no field at index {index}.");
            return _fields[index];
        }

        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            if (schedulableField == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The schedulable field is null.");
            RequireModifiable();
            var field = new ScheduleField(new ScheduleFieldId(_nextFieldId++), schedulableField.Name, schedulableField.ParameterId) { Kind = schedulableField.Kind, Definition = this };
            _fields.Add(field);
            return field;
        }

        public void RemoveField(ScheduleFieldId fieldId)
        {
            RequireModifiable();
            if (_fields.RemoveAll(f => f.FieldId.Value == fieldId.Value) == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not in the schedule.");
            _filters.RemoveAll(f => f.FieldId.Value == fieldId.Value);
            _sortGroupFields.RemoveAll(f => f.FieldId.Value == fieldId.Value);
        }

        /// <summary>Two or more distinct parameters that the schedule's elements carry.</summary>
        public bool IsValidCombinedParameters(IList<TableCellCombinedParameterData> data)
        {
            if (data == null || data.Count < 2) return false;
            var schedulable = GetSchedulableFields().Where(f => f.ParameterId != ElementId.InvalidElementId).Select(f => f.ParameterId).ToHashSet();
            return data.All(d => d.ParamId != null && schedulable.Contains(d.ParamId));
        }

        public ScheduleField InsertCombinedParameterField(IList<TableCellCombinedParameterData> data, string name, int index)
        {
            if (!IsValidCombinedParameters(data))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameters cannot be combined in one field.");
            RequireModifiable();
            var field = new ScheduleField(new ScheduleFieldId(_nextFieldId++), name, ElementId.InvalidElementId, data) { Definition = this };
            _fields.Insert(Math.Clamp(index, 0, _fields.Count), field);
            return field;
        }

        public int GetFilterCount() => _filters.Count;

        public void AddFilter(ScheduleFilter filter)
        {
            var field = _fields.FirstOrDefault(f => f.FieldId.Value == filter?.FieldId.Value)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The filter's field is not in the schedule.");
            if (field.Kind == ScheduleFieldKind.Count || field.IsCombinedParameterField)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The field '{field.GetName()}' cannot be filtered.");
            if (filter.Value is double && !field.IsNumeric)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The field '{field.GetName()}' is not numeric.");
            RequireModifiable();
            _filters.Add(filter);
        }

        public void RemoveFilter(int index)
        {
            RequireModifiable();
            // A bad index throws the System ArgumentOutOfRangeException from List.RemoveAt, and so
            // does RemoveSortGroupField, not a Revit API exception.
            _filters.RemoveAt(index);
        }

        public int GetSortGroupFieldCount() => _sortGroupFields.Count;

        public void AddSortGroupField(ScheduleSortGroupField sortGroupField)
        {
            var field = _fields.FirstOrDefault(f => f.FieldId.Value == sortGroupField?.FieldId.Value)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The sort/group field is not in the schedule.");
            if (field.Kind == ScheduleFieldKind.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The field '{field.GetName()}' cannot be sorted.");
            RequireModifiable();
            _sortGroupFields.Add(sortGroupField);
        }

        public void RemoveSortGroupField(int index)
        {
            RequireModifiable();
            _sortGroupFields.RemoveAt(index);
        }

        private void RequireModifiable()
        {
            if (Owner != null && Owner.IsInStore) Owner.Document.RequireModifiable("change a schedule");
        }

        /// <summary>Fields, filters and sort/group entries as JSON.</summary>
        internal string ToText()
        {
            int IndexOf(ScheduleFieldId id) => _fields.FindIndex(f => f.FieldId.Value == id.Value);
            var json = new System.Text.Json.Nodes.JsonObject
            {
                ["categoryId"] = CategoryId.Value,
                ["itemized"] = IsItemized,
                ["grandTotal"] = ShowGrandTotal,
                ["fields"] = new System.Text.Json.Nodes.JsonArray(_fields.Select(f => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
                {
                    ["name"] = f.GetName(),
                    ["parameterId"] = f.ParameterId.Value,
                    ["kind"] = (int)f.Kind,
                    ["heading"] = f.ColumnHeading,
                    ["hidden"] = f.IsHidden,
                    ["totals"] = f.DisplayType == ScheduleFieldDisplayType.Totals,
                    ["width"] = f.GridColumnWidth,
                    ["align"] = (int)f.HorizontalAlignment,
                    ["combined"] = f.IsCombinedParameterField
                        ? new System.Text.Json.Nodes.JsonArray(f.Combined.Select(c => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
                        {
                            ["parameterId"] = c.ParamId.Value,
                            ["separator"] = c.Separator,
                        }).ToArray())
                        : null,
                }).ToArray()),
                ["filters"] = new System.Text.Json.Nodes.JsonArray(_filters.Select(f => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
                {
                    ["field"] = IndexOf(f.FieldId),
                    ["type"] = (int)f.FilterType,
                    ["text"] = f.Value as string,
                    ["number"] = f.Value is double d ? d : null,
                }).ToArray()),
                ["sorts"] = new System.Text.Json.Nodes.JsonArray(_sortGroupFields.Select(g => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
                {
                    ["field"] = IndexOf(g.FieldId),
                    ["order"] = (int)g.SortOrder,
                    ["header"] = g.ShowHeader,
                    ["footer"] = g.ShowFooter,
                    ["blank"] = g.ShowBlankLine,
                }).ToArray()),
            };
            return json.ToJsonString();
        }

        /// <summary>Puts back what <see cref="ToText"/> wrote.</summary>
        internal void FromText(string text)
        {
            if (string.IsNullOrEmpty(text) || System.Text.Json.Nodes.JsonNode.Parse(text) is not System.Text.Json.Nodes.JsonObject json) return;
            _fields.Clear();
            _filters.Clear();
            _sortGroupFields.Clear();
            CategoryId = new ElementId(json["categoryId"]?.GetValue<long>() ?? -1);
            IsItemized = json["itemized"]?.GetValue<bool>() ?? true;
            ShowGrandTotal = json["grandTotal"]?.GetValue<bool>() ?? false;
            foreach (var node in json["fields"]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray())
            {
                var combined = node["combined"]?.AsArray().Select(c => new TableCellCombinedParameterData
                {
                    ParamId = new ElementId(c["parameterId"].GetValue<long>()),
                    Separator = c["separator"]?.GetValue<string>() ?? string.Empty,
                }).ToList();
                var field = new ScheduleField(new ScheduleFieldId(_nextFieldId++), node["name"]?.GetValue<string>(),
                    new ElementId(node["parameterId"]?.GetValue<long>() ?? -1), combined)
                {
                    Kind = (ScheduleFieldKind)(node["kind"]?.GetValue<int>() ?? 0),
                    Definition = this,
                    ColumnHeading = node["heading"]?.GetValue<string>(),
                    IsHidden = node["hidden"]?.GetValue<bool>() ?? false,
                    GridColumnWidth = node["width"]?.GetValue<double>() ?? 1.0 / 12,
                    HorizontalAlignment = (ScheduleHorizontalAlignment)(node["align"]?.GetValue<int>() ?? 0),
                };
                if (node["totals"]?.GetValue<bool>() == true) field.RestoreTotals();
                _fields.Add(field);
            }
            foreach (var node in json["filters"]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray())
            {
                int index = node["field"]?.GetValue<int>() ?? -1;
                if (index < 0 || index >= _fields.Count) continue;
                var type = (ScheduleFilterType)(node["type"]?.GetValue<int>() ?? 2);
                _filters.Add(node["number"] is System.Text.Json.Nodes.JsonNode number
                    ? new ScheduleFilter(_fields[index].FieldId, type, number.GetValue<double>())
                    : new ScheduleFilter(_fields[index].FieldId, type, node["text"]?.GetValue<string>() ?? string.Empty));
            }
            foreach (var node in json["sorts"]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray())
            {
                int index = node["field"]?.GetValue<int>() ?? -1;
                if (index < 0 || index >= _fields.Count) continue;
                _sortGroupFields.Add(new ScheduleSortGroupField(_fields[index].FieldId, (ScheduleSortOrder)(node["order"]?.GetValue<int>() ?? 0))
                {
                    ShowHeader = node["header"]?.GetValue<bool>() ?? false,
                    ShowFooter = node["footer"]?.GetValue<bool>() ?? false,
                    ShowBlankLine = node["blank"]?.GetValue<bool>() ?? false,
                });
            }
        }
    }

    /// <summary>What a schedule field shows: a parameter, the count, or the element's family and type names.</summary>
    internal enum ScheduleFieldKind
    {
        Parameter = 0,
        Count = 1,
        FamilyAndType = 2,
        Family = 3,
        Type = 4,
    }

    public class ScheduleField : APIObject
    {
        private readonly string _name;
        private readonly List<TableCellCombinedParameterData> _combined;
        private FormatOptions _formatOptions;
        private ScheduleFieldDisplayType _displayType;

        internal ScheduleField(ScheduleFieldId fieldId, string name, ElementId parameterId,
            IList<TableCellCombinedParameterData> combined = null)
        {
            FieldId = fieldId;
            _name = name ?? string.Empty;
            ColumnHeading = _name;
            ParameterId = parameterId ?? ElementId.InvalidElementId;
            _combined = combined == null ? null : new List<TableCellCombinedParameterData>(combined);
        }

        internal ElementId ParameterId { get; }
        internal ScheduleFieldKind Kind { get; set; }
        internal ScheduleDefinition Definition { get; set; }

        public ScheduleFieldId FieldId { get; }
        public string ColumnHeading { get; set; }
        public bool IsHidden { get; set; }
        public double GridColumnWidth { get; set; } = 1.0 / 12;
        public ScheduleHorizontalAlignment HorizontalAlignment { get; set; }
        public bool IsCombinedParameterField => _combined != null;

        /// <summary>Totals only on numeric fields (and the count), as in Revit.</summary>
        public ScheduleFieldDisplayType DisplayType
        {
            get => _displayType;
            set
            {
                if (value == ScheduleFieldDisplayType.Totals && Kind != ScheduleFieldKind.Count && !IsNumeric)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The field '{_name}' is not numeric and cannot show totals.");
                _displayType = value;
            }
        }

        public string GetName() => _name;
        public IList<TableCellCombinedParameterData> GetCombinedParameters() =>
            new List<TableCellCombinedParameterData>(_combined ?? new List<TableCellCombinedParameterData>());

        /// <summary>The spec of the parameter the field shows, read from the first element that carries it.</summary>
        public ForgeTypeId GetSpecTypeId()
        {
            if (Kind == ScheduleFieldKind.Count) return SpecTypeId.Int.Integer;
            if (Kind != ScheduleFieldKind.Parameter || IsCombinedParameterField) return SpecTypeId.String.Text;
            // The spec is read from an element that carries the parameter, so with no such element
            // a numeric parameter comes back as text; IsNumeric is then false, and totals, unit
            // formats and numeric filters are refused. Revit knows the type from the parameter's
            // definition.
            var parameter = ScheduleTable.Elements(Definition?.Owner, filtered: false).Select(e => ScheduleTable.ParameterOf(e, ParameterId, _name)).FirstOrDefault(p => p != null);
            return parameter?.Definition?.GetDataType() ?? SpecTypeId.String.Text;
        }

        public FormatOptions GetFormatOptions() => _formatOptions;

        public void SetFormatOptions(FormatOptions options)
        {
            if (!IsNumeric)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The field '{_name}' has no unit format.");
            _formatOptions = options;
        }

        /// <summary>Restores a saved totals setting without the numeric check (the schedule's elements may not be read yet).</summary>
        internal void RestoreTotals() => _displayType = ScheduleFieldDisplayType.Totals;

        internal bool IsNumeric => Kind == ScheduleFieldKind.Parameter && !IsCombinedParameterField && Parameter.StorageFor(GetSpecTypeId()) == StorageType.Double;

        internal IList<TableCellCombinedParameterData> Combined => _combined;
    }

    public class ScheduleFieldId : APIObject
    {
        internal ScheduleFieldId(int value) => Value = value;

        internal int Value { get; }
    }

    /// <summary>A field that can be added to a schedule: a parameter of the schedule's category.</summary>
    public class SchedulableField : APIObject
    {
        internal string Name { get; set; } = string.Empty;
        internal ScheduleFieldKind Kind { get; set; }

        public ElementId ParameterId { get; internal set; } = ElementId.InvalidElementId;

        public string GetName(Document document) => Name;
    }

    public class ScheduleFilter : APIObject
    {
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value)
        {
            FieldId = fieldId;
            FilterType = filterType;
            Value = value ?? string.Empty;
        }

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value)
        {
            if (filterType is ScheduleFilterType.Contains or ScheduleFilterType.NotContains or ScheduleFilterType.BeginsWith or ScheduleFilterType.EndsWith)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A text comparison needs a text value.");
            FieldId = fieldId;
            FilterType = filterType;
            Value = value;
        }

        internal ScheduleFieldId FieldId { get; }
        internal ScheduleFilterType FilterType { get; }
        internal object Value { get; }
    }

    public class ScheduleSortGroupField : APIObject
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder)
        {
            FieldId = fieldId;
            SortOrder = sortOrder;
        }

        internal ScheduleFieldId FieldId { get; }
        internal ScheduleSortOrder SortOrder { get; }

        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowBlankLine { get; set; }
    }

    public class TableCellCombinedParameterData : APIObject
    {
        public ElementId ParamId { get; set; } = ElementId.InvalidElementId;
        public string Separator { get; set; } = string.Empty;

        public static TableCellCombinedParameterData Create() => new TableCellCombinedParameterData();
    }

    /// <summary>
    /// The stand-in's schedule engine: rows are the elements of the schedule's category that pass its filters, cells
    /// the parameters' display text; row 0 of the body repeats the headings; rows are sorted and grouped by the
    /// sort/group fields (with group headers, footers and blank lines as asked); a schedule that is not itemized
    /// shows one row per group; the grand total closes the body.
    /// </summary>
    internal static class ScheduleTable
    {
        internal static IList<ScheduleField> Columns(ViewSchedule schedule) => schedule.Definition.Fields.Where(f => !f.IsHidden).ToList();

        /// <summary>The category's elements (not types, views or annotation owned by a view), those passing the filters when asked.</summary>
        internal static IEnumerable<Element> Elements(ViewSchedule schedule, bool filtered)
        {
            if (schedule?.Document == null) return Enumerable.Empty<Element>();
            var categoryId = schedule.Definition.CategoryId;
            var elements = schedule.Document.GetElements()
                .Where(e => e is not ElementType && e is not View && e.Category != null
                    && (categoryId == ElementId.InvalidElementId || e.Category.Id == categoryId));
            if (!filtered) return elements;
            var definition = schedule.Definition;
            return elements.Where(e => definition.Filters.All(f => Passes(definition, f, e)));
        }

        internal static Parameter ParameterOf(Element element, ElementId parameterId, string name)
        {
            var type = element.Document?.GetElement(element.GetTypeId());
            foreach (var owner in new[] { element, type })
            {
                if (owner == null) continue;
                if (parameterId != null && parameterId != ElementId.InvalidElementId)
                {
                    var byId = parameterId.Value < 0 && Enum.IsDefined(typeof(BuiltInParameter), (int)parameterId.Value)
                        ? owner.get_Parameter((BuiltInParameter)(int)parameterId.Value)
                        : owner.Parameters.Cast<Parameter>().FirstOrDefault(p => p.Id == parameterId);
                    if (byId != null) return byId;
                }
                var byName = owner.LookupParameter(name);
                if (byName != null) return byName;
            }
            return null;
        }

        private static string Text(Parameter parameter) =>
            parameter == null ? string.Empty : parameter.AsValueString() ?? parameter.AsString() ?? string.Empty;

        /// <summary>The text a field shows for one element.</summary>
        internal static string Cell(ScheduleField field, Element element)
        {
            var type = element.Document?.GetElement(element.GetTypeId()) as ElementType;
            switch (field.Kind)
            {
                case ScheduleFieldKind.Count: return "1";
                case ScheduleFieldKind.Family: return type?.FamilyName ?? string.Empty;
                case ScheduleFieldKind.Type: return type?.Name ?? string.Empty;
                case ScheduleFieldKind.FamilyAndType: return type == null ? string.Empty : type.FamilyName + ": " + type.Name;
            }
            if (field.IsCombinedParameterField)
            {
                var parts = field.Combined.Select(d => (text: Text(ParameterOf(element, d.ParamId, null)), d.Separator)).ToList();
                var text = new StringBuilder();
                for (int i = 0; i < parts.Count; i++)
                {
                    text.Append(parts[i].text);
                    if (i < parts.Count - 1) text.Append(parts[i].Separator ?? string.Empty);
                }
                return text.ToString();
            }
            return Text(ParameterOf(element, field.ParameterId, field.GetName()));
        }

        private static double? Number(ScheduleField field, Element element)
        {
            if (field.Kind != ScheduleFieldKind.Parameter || field.IsCombinedParameterField) return null;
            var parameter = ParameterOf(element, field.ParameterId, field.GetName());
            return parameter == null || !parameter.HasValue ? null
                : parameter.StorageType == StorageType.Double ? parameter.AsDouble()
                : parameter.StorageType == StorageType.Integer ? parameter.AsInteger() : null;
        }

        private static bool Passes(ScheduleDefinition definition, ScheduleFilter filter, Element element)
        {
            var field = definition.Fields.FirstOrDefault(f => f.FieldId.Value == filter.FieldId.Value);
            if (field == null) return true;
            int comparison;
            if (filter.Value is double wanted)
            {
                if (Number(field, element) is not double value) return false;
                comparison = Math.Abs(value - wanted) < 1e-9 ? 0 : value.CompareTo(wanted);
            }
            else
            {
                var text = Cell(field, element);
                var given = (string)filter.Value;
                switch (filter.FilterType)
                {
                    case ScheduleFilterType.Contains: return text.Contains(given, StringComparison.OrdinalIgnoreCase);
                    case ScheduleFilterType.NotContains: return !text.Contains(given, StringComparison.OrdinalIgnoreCase);
                    case ScheduleFilterType.BeginsWith: return text.StartsWith(given, StringComparison.OrdinalIgnoreCase);
                    case ScheduleFilterType.EndsWith: return text.EndsWith(given, StringComparison.OrdinalIgnoreCase);
                }
                comparison = string.Compare(text, given, StringComparison.OrdinalIgnoreCase);
            }
            return filter.FilterType switch
            {
                ScheduleFilterType.Equal => comparison == 0,
                ScheduleFilterType.NotEqual => comparison != 0,
                ScheduleFilterType.GreaterThan => comparison > 0,
                ScheduleFilterType.GreaterThanOrEqual => comparison >= 0,
                ScheduleFilterType.LessThan => comparison < 0,
                ScheduleFilterType.LessThanOrEqual => comparison <= 0,
                _ => true,
            };
        }

        /// <summary>Compares two elements by a field: by number when both have one, else by text.</summary>
        private static int Compare(ScheduleField field, Element a, Element b)
        {
            if (Number(field, a) is double x && Number(field, b) is double y) return x.CompareTo(y);
            return string.Compare(Cell(field, a), Cell(field, b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The body rows: the headings, then the data (grouped and sorted), then the grand total.</summary>
        internal static List<string[]> Body(ViewSchedule schedule)
        {
            var definition = schedule.Definition;
            var columns = Columns(schedule);
            var rows = new List<string[]> { columns.Select(c => c.ColumnHeading ?? string.Empty).ToArray() };
            var sorts = definition.SortGroupFields
                .Select(s => (sort: s, field: definition.Fields.FirstOrDefault(f => f.FieldId.Value == s.FieldId.Value)))
                .Where(s => s.field != null).ToList();
            var elements = Elements(schedule, filtered: true).ToList();
            elements.Sort((a, b) =>
            {
                foreach (var (sort, field) in sorts)
                {
                    int c = Compare(field, a, b);
                    if (c != 0) return sort.SortOrder == ScheduleSortOrder.Descending ? -c : c;
                }
                return a.Id.CompareTo(b.Id);
            });
            AddGroup(rows, columns, sorts, 0, elements, definition.IsItemized);
            if (definition.ShowGrandTotal)
                rows.Add(TotalRow(columns, elements, "Grand total: " + elements.Count.ToString(CultureInfo.InvariantCulture)));
            return rows;
        }

        private static void AddGroup(List<string[]> rows, IList<ScheduleField> columns,
            List<(ScheduleSortGroupField sort, ScheduleField field)> sorts, int level, List<Element> elements, bool itemized)
        {
            if (elements.Count == 0) return;
            if (level == sorts.Count)
            {
                if (itemized) rows.AddRange(elements.Select(e => columns.Select(c => Cell(c, e)).ToArray()));
                else rows.Add(TotalRow(columns, elements, null));
                return;
            }
            var (sort, field) = sorts[level];
            var groups = new List<List<Element>>();
            foreach (var element in elements)
            {
                if (groups.Count > 0 && Compare(field, groups[^1][0], element) == 0) groups[^1].Add(element);
                else groups.Add(new List<Element> { element });
            }
            foreach (var group in groups)
            {
                var value = Cell(field, group[0]);
                if (sort.ShowHeader) rows.Add(Line(columns.Count, value));
                AddGroup(rows, columns, sorts, level + 1, group, itemized);
                if (sort.ShowFooter) rows.Add(TotalRow(columns, group, value + ": " + group.Count.ToString(CultureInfo.InvariantCulture)));
                if (sort.ShowBlankLine) rows.Add(Line(columns.Count, string.Empty));
            }
        }

        /// <summary>A row over several elements: the shared value of each column (blank where they differ), counts and totals summed.</summary>
        private static string[] TotalRow(IList<ScheduleField> columns, List<Element> elements, string label)
        {
            var row = new string[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                var field = columns[i];
                if (field.Kind == ScheduleFieldKind.Count)
                    row[i] = elements.Count.ToString(CultureInfo.InvariantCulture);
                else if (field.DisplayType == ScheduleFieldDisplayType.Totals)
                    row[i] = elements.Sum(e => Number(field, e) ?? 0).ToString("0.###", CultureInfo.InvariantCulture);
                else if (label == null)
                {
                    var values = elements.Select(e => Cell(field, e)).Distinct().ToList();
                    row[i] = values.Count == 1 ? values[0] : string.Empty;
                }
                else row[i] = string.Empty;
            }
            if (label != null && row.Length > 0 && string.IsNullOrEmpty(row[0])) row[0] = label;
            return row;
        }

        private static string[] Line(int count, string first)
        {
            var row = Enumerable.Repeat(string.Empty, count).ToArray();
            if (count > 0) row[0] = first;
            return row;
        }
    }

    /// <summary>A schedule placed on a sheet.</summary>
    public class ScheduleSheetInstance : Element
    {
        internal ScheduleSheetInstance() { }

        public ElementId ScheduleId { get; internal set; }
        public XYZ Point { get; set; }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (document.GetElement(viewSheetId) is not ViewSheet)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a sheet.");
            if (document.GetElement(scheduleId) is not ViewSchedule schedule || schedule.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The schedule cannot be placed on a sheet.");
            var instance = new ScheduleSheetInstance { Document = document, OwnerViewId = viewSheetId, ScheduleId = scheduleId, Point = origin };
            document.AddDependant(scheduleId, instance.Id);
            return instance;
        }
    }

    public enum SectionType
    {
        /// <summary>
        /// Only Body is defined here; Revit's enum also has a Header section, among others.
        /// </summary>
        Body = 1,
    }

    public enum ScheduleFieldDisplayType
    {
        Standard = 0,
        Totals = 1,
    }

    public enum ScheduleFilterType
    {
        Equal = 2,
        NotEqual = 3,
        GreaterThan = 4,
        GreaterThanOrEqual = 5,
        LessThan = 6,
        LessThanOrEqual = 7,
        Contains = 8,
        NotContains = 9,
        BeginsWith = 10,
        EndsWith = 12,
    }

    public enum ScheduleHorizontalAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
    }

    public enum ScheduleSortOrder
    {
        Ascending = 0,
        Descending = 1,
    }
}
