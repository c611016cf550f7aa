// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing = 0, Element = 1, PointOnElement = 2, Edge = 3, Face = 4 }

    [System.Flags]
    public enum ObjectSnapTypes { None = 0, Endpoints = 1 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// The session's selection. GetElementIds returns the pre-selection (SetElementIds sets it, as a user would);
    /// the picks return what a test or the example queued for them, and throw OperationCanceledException (Esc)
    /// when nothing is queued.
    /// </summary>
    public class Selection
    {
        private readonly Document _document;
        private List<ElementId> _ids = new List<ElementId>();
        private readonly Queue<object> _picks = new Queue<object>();

        internal Selection(Document document) { _document = document; }

        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();

        /// <summary>Queues the user's next answer to a pick: a Reference, a list of them, or a point.</summary>
        public void QueuePick(object answer) => _picks.Enqueue(answer);

        /// <summary>Queues a click on a point of an element (a pick of ObjectType.PointOnElement).</summary>
        public void QueuePick(Element element, XYZ globalPoint) =>
            _picks.Enqueue(new Reference(element.Id, element.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), globalPoint));

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => (Reference)Next();

        /// <summary>The queued references that the filter allows.</summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            ((IEnumerable<Reference>)Next()).Where(r => selectionFilter == null || selectionFilter.AllowElement(_document.GetElement(r.ElementId))).ToList();

        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) => (XYZ)Next();

        private object Next()
        {
            if (_picks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return _picks.Dequeue();
        }
    }
}
