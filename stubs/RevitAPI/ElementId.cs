// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>An element's number; compares by value, null-safe, as Revit's does.</summary>
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) : this((long)category) { }
        public ElementId(BuiltInParameter parameter) : this((long)parameter) { }

        public long Value { get; }

        public static ElementId InvalidElementId => new ElementId(-1);

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Floors = -2000032,
        OST_GenericModel = -2000151,
        OST_Levels = -2000240,
        OST_TitleBlocks = -2000280,
        OST_Views = -2000279,
        OST_Dimensions = -2000260,
        OST_SpotElevations = -2000263,
        OST_DetailComponents = -2002000,
        OST_Schedules = -2000573,
        OST_StructuralFoundation = -2001300,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
        OST_Sheets = -2003100,
        OST_Rebar = -2009000,
        OST_RebarTags = -2009010,
    }

    public enum BuiltInParameter : long
    {
        INVALID = -1,
        WALL_ATTR_WIDTH_PARAM = -1001000,
        WALL_BASE_CONSTRAINT = -1001107,
        WALL_HEIGHT_TYPE = -1001103,
        WALL_BASE_OFFSET = -1001105,
        WALL_TOP_OFFSET = -1001109,
        WALL_USER_HEIGHT_PARAM = -1001300,
        FLOOR_ATTR_THICKNESS_PARAM = -1001900,
        ELEM_FAMILY_AND_TYPE_PARAM = -1002052,
        HOST_ID_PARAM = -1002108,
        REBAR_BAR_DIAMETER = -1017000,
        REBAR_SHAPE = -1017015,
        PATH_REIN_SPACING = -1018302,
        PATH_REIN_TYPE_1 = -1018305,
        PATH_REIN_LENGTH_1 = -1018307,
        PATH_REIN_ADDL_OFFSET = -1018322,
        RBS_REBAR_SYSTEM_ARRAY_TYPE_PARAM = -1018323,
        NUMBER_PARTITION_PARAM = -1154614,
    }
}
