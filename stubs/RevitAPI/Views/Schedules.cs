// Stands in for the Revit API so that the add-in builds and runs without Revit.

namespace Autodesk.Revit.DB
{
    public class TableView : View
    {
        internal TableView() { }
    }

    /// <summary>A schedule: its definition is plain data; the table body is computed from it.</summary>
    public class ViewSchedule : TableView
    {
        internal ViewSchedule() { }

        public ScheduleDefinition Definition { get; } = new ScheduleDefinition();
        public bool IsInternalKeynoteSchedule { get; internal set; }
        public bool IsTitleblockRevisionSchedule { get; internal set; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => Create(document, categoryId);
        public static ViewSchedule CreateKeySchedule(Document document, ElementId categoryId) => Create(document, categoryId);
        public static ViewSchedule CreateMaterialTakeoff(Document document, ElementId categoryId) => Create(document, categoryId);

        private static ViewSchedule Create(Document document, ElementId categoryId)
        {
            var schedule = new ViewSchedule { Document = document, ViewType = ViewType.Schedule };
            schedule.Definition.CategoryId = categoryId;
            return schedule;
        }

        public TableData GetTableData() => new TableData(this);
        public string GetCellText(SectionType sectionType, int row, int column) => string.Empty;
        public void Export(string folder, string name, ViewScheduleExportOptions options) { }
    }

    public class ViewScheduleExportOptions : APIObject
    {
        public string FieldDelimiter { get; set; } = "\t";
    }

    public class TableData : APIObject
    {
        private readonly ViewSchedule _schedule;

        internal TableData(ViewSchedule schedule) => _schedule = schedule;

        public TableSectionData GetSectionData(SectionType sectionType) => new TableSectionData
        {
            NumberOfColumns = Enumerable.Range(0, _schedule.Definition.GetFieldCount())
                .Count(i => !_schedule.Definition.GetField(i).IsHidden),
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

        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public bool IsItemized { get; set; } = true;
        public bool ShowGrandTotal { get; set; }

        public IList<SchedulableField> GetSchedulableFields() => new List<SchedulableField>();

        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            var field = new ScheduleField(new ScheduleFieldId(_nextFieldId++), schedulableField.Name, schedulableField.ParameterId);
            _fields.Add(field);
            return field;
        }

        public void RemoveField(ScheduleFieldId fieldId) => _fields.RemoveAll(f => f.FieldId.Value == fieldId.Value);

        public bool IsValidCombinedParameters(IList<TableCellCombinedParameterData> data) => data != null && data.Count > 0;

        public ScheduleField InsertCombinedParameterField(IList<TableCellCombinedParameterData> data, string name, int index)
        {
            var field = new ScheduleField(new ScheduleFieldId(_nextFieldId++), name, ElementId.InvalidElementId, data);
            _fields.Insert(Math.Clamp(index, 0, _fields.Count), field);
            return field;
        }

        public int GetFilterCount() => _filters.Count;
        public void AddFilter(ScheduleFilter filter) => _filters.Add(filter);
        public void RemoveFilter(int index) => _filters.RemoveAt(index);

        public int GetSortGroupFieldCount() => _sortGroupFields.Count;
        public void AddSortGroupField(ScheduleSortGroupField sortGroupField) => _sortGroupFields.Add(sortGroupField);
        public void RemoveSortGroupField(int index) => _sortGroupFields.RemoveAt(index);
    }

    public class ScheduleField : APIObject
    {
        private readonly string _name;
        private readonly List<TableCellCombinedParameterData> _combined;
        private FormatOptions _formatOptions;

        internal ScheduleField(ScheduleFieldId fieldId, string name, ElementId parameterId,
            IList<TableCellCombinedParameterData> combined = null)
        {
            FieldId = fieldId;
            _name = name ?? string.Empty;
            ColumnHeading = _name;
            ParameterId = parameterId;
            _combined = combined == null ? null : new List<TableCellCombinedParameterData>(combined);
        }

        internal ElementId ParameterId { get; }

        public ScheduleFieldId FieldId { get; }
        public string ColumnHeading { get; set; }
        public bool IsHidden { get; set; }
        public double GridColumnWidth { get; set; } = 1.0 / 12;
        public ScheduleFieldDisplayType DisplayType { get; set; }
        public ScheduleHorizontalAlignment HorizontalAlignment { get; set; }
        public bool IsCombinedParameterField => _combined != null;

        public string GetName() => _name;
        public IList<TableCellCombinedParameterData> GetCombinedParameters() =>
            new List<TableCellCombinedParameterData>(_combined ?? new List<TableCellCombinedParameterData>());
        public ForgeTypeId GetSpecTypeId() => new ForgeTypeId(string.Empty);
        public FormatOptions GetFormatOptions() => _formatOptions;
        public void SetFormatOptions(FormatOptions options) => _formatOptions = options;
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

        public ElementId ParameterId { get; internal set; } = ElementId.InvalidElementId;

        public string GetName(Document document) => Name;
    }

    public class ScheduleFilter : APIObject
    {
        private readonly object _value;

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value)
        {
            FieldId = fieldId;
            FilterType = filterType;
            _value = value;
        }

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value)
        {
            FieldId = fieldId;
            FilterType = filterType;
            _value = value;
        }

        internal ScheduleFieldId FieldId { get; }
        internal ScheduleFilterType FilterType { get; }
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

    /// <summary>A schedule placed on a sheet.</summary>
    public class ScheduleSheetInstance : Element
    {
        internal ScheduleSheetInstance() { }

        public ElementId ScheduleId { get; internal set; }
        public XYZ Point { get; set; }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin) =>
            new ScheduleSheetInstance { Document = document, OwnerViewId = viewSheetId, ScheduleId = scheduleId, Point = origin };
    }

    public enum SectionType
    {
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
