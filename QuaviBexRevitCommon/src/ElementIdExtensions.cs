using Autodesk.Revit.DB;

namespace QuaviBex.RevitCommon
{
    /// <summary>
    /// One way to read an id's number across Revit versions (ElementId.Value, Revit 2024 and later).
    /// </summary>
    public static class ElementIdExtensions
    {
        public static long ValueToLong(this ElementId id) => id.Value;
    }
}
