// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A schedule: named fields and filters on them.</summary>
    public class ViewSchedule : View
    {
        /// <summary>The stand-in's way to make a schedule: one field per name, with an "equals" text filter where a value is given.</summary>
        public ViewSchedule(Document document, string name, IDictionary<string, string> fieldFilters)
            : base(document, name, ViewType.Schedule, BuiltInCategory.OST_Schedules)
        {
            Definition = new ScheduleDefinition();
            foreach (var kv in fieldFilters)
            {
                var id = Definition.AddField(kv.Key);
                if (kv.Value != null) Definition.Filters.Add(new ScheduleFilter(id, ScheduleFilterType.Equal, kv.Value));
            }
        }

        public ScheduleDefinition Definition { get; private set; }

        protected override View CreateCopy() =>
            new ViewSchedule(Document, string.Empty, new Dictionary<string, string>()) { Definition = Definition.Copy() };
    }

    public class ScheduleDefinition
    {
        internal readonly List<ScheduleField> Fields = new List<ScheduleField>();
        internal readonly List<ScheduleFilter> Filters = new List<ScheduleFilter>();

        /// <summary>
        /// This count is internal in this stub, unlike Revit, where GetFieldCount is public.
        /// </summary>
        internal int GetFieldCount() => Fields.Count;
        public ScheduleField GetField(ScheduleFieldId fieldId) => Fields.FirstOrDefault(f => f.FieldId.IntegerValue == fieldId.IntegerValue);
        public int GetFilterCount() => Filters.Count;
        public ScheduleFilter GetFilter(int index) => Filters[index].Copy();
        public void SetFilter(int index, ScheduleFilter filter) => Filters[index] = filter.Copy();

        internal ScheduleFieldId AddField(string name)
        {
            var field = new ScheduleField(new ScheduleFieldId(Fields.Count), name);
            Fields.Add(field);
            return field.FieldId;
        }

        internal ScheduleDefinition Copy()
        {
            var copy = new ScheduleDefinition();
            copy.Fields.AddRange(Fields.Select(f => new ScheduleField(f.FieldId, f.GetName())));
            copy.Filters.AddRange(Filters.Select(f => f.Copy()));
            return copy;
        }
    }

    public class ScheduleFieldId
    {
        internal ScheduleFieldId(int id) { IntegerValue = id; }
        internal int IntegerValue { get; }
    }

    public class ScheduleField
    {
        private readonly string _name;
        internal ScheduleField(ScheduleFieldId fieldId, string name) { FieldId = fieldId; _name = name; ColumnHeading = name; }
        internal ScheduleFieldId FieldId { get; }
        /// <summary>
        /// The heading is read-only here and always equals the field name, unlike Revit, where
        /// ColumnHeading can be set.
        /// </summary>
        public string ColumnHeading { get; }
        public string GetName() => _name;
    }

    public enum ScheduleFilterType { Equal = 2, NotEqual = 3, Contains = 8 }

    public class ScheduleFilter
    {
        private object _value;

        /// <summary>
        /// The filterType argument is not stored in this stub, unlike Revit, where each schedule
        /// filter keeps its filter type.
        /// </summary>
        internal ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value)
        {
            FieldId = fieldId;
            _value = value;
        }

        public ScheduleFieldId FieldId { get; }
        public bool IsStringValue => _value is string;
        public string GetStringValue() => _value as string;
        public void SetValue(string value) => _value = value;

        internal ScheduleFilter Copy() => new ScheduleFilter(FieldId, ScheduleFilterType.Equal, null) { _value = _value };
    }

    /// <summary>
    /// A schedule placed on a sheet. Point is its top-left corner; the stand-in draws a schedule 30 mm wide per
    /// field and 20 mm high.
    /// </summary>
    public class ScheduleSheetInstance : Element
    {
        private XYZ _point;

        private ScheduleSheetInstance(Document document, ElementId sheetId, ElementId scheduleId, XYZ point) : base(document, BuiltInCategory.INVALID)
        {
            ScheduleId = scheduleId;
            OwnerViewId = sheetId;
            _point = point;
        }

        internal ElementId ScheduleId { get; }

        public XYZ Point
        {
            get => _point;
            set => Document.Change(() => _point, v => _point = v, value);
        }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            document.EnsureModifiable();
            if (!(document.GetElement(viewSheetId) is ViewSheet) || !(document.GetElement(scheduleId) is ViewSchedule))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The schedule cannot be placed on the sheet.");
            return new ScheduleSheetInstance(document, viewSheetId, scheduleId, origin);
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var schedule = (ViewSchedule)Document.GetElement(ScheduleId);
            double width = 30 / 304.8 * System.Math.Max(1, schedule.Definition.GetFieldCount());
            return new BoundingBoxXYZ { Min = new XYZ(_point.X, _point.Y - 20 / 304.8, 0), Max = new XYZ(_point.X + width, _point.Y, 0) };
        }
    }
}
