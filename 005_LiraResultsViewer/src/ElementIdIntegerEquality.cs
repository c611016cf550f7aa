/*
 * Compares Revit element ids by the long value ValueToLong returns, so equal numbers match. Two
 * nulls are treated as equal.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;

namespace LiraResultsViewer
{
    public class ElementIdIntegerEquality : IEqualityComparer<ElementId>
    {
        public bool Equals(ElementId x, ElementId y) => x?.ValueToLong() == y?.ValueToLong();

        public int GetHashCode(ElementId obj) => obj == null ? 0 : obj.ValueToLong().GetHashCode();
    }
}
