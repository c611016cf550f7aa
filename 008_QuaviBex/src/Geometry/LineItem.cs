using Autodesk.Revit.DB;

namespace QuaviBex.Geometry
{
    /// <summary>
    /// One straight line of an element's geometry, in world coordinates, with the element and the kind it
    /// came from.
    /// </summary>
    public class LineItem
    {
        public LineItem(ElementId elementId, Line line, LineSourceKind sourceKind)
        {
            ElementId = elementId;
            Line = line;
            SourceKind = sourceKind;
        }

        public ElementId ElementId { get; }
        public Line Line { get; }
        public LineSourceKind SourceKind { get; }
    }
}
