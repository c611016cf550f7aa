// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    /// <summary>The document's creation calls.</summary>
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;

        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        /// <summary>A group of existing elements, with a new group type.</summary>
        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            _document.EnsureModifiable();
            if (elementIds == null || elementIds.Count == 0 || elementIds.Any(id => _document.GetElement(id) == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The group needs existing elements.");
            int n = new FilteredElementCollector(_document).OfClass(typeof(GroupType)).GetElementCount() + 1;
            return new Group(_document, new GroupType(_document, "Группа " + n), elementIds);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private Autodesk.Revit.Creation.Document _create;
        public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);
    }

    public class GroupType : ElementType
    {
        internal GroupType(Document document, string name) : base(document, BuiltInCategory.INVALID, name) { }
    }

    public class Group : Element
    {
        internal Group(Document document, GroupType type, ICollection<ElementId> members) : base(document, BuiltInCategory.INVALID, type.Name)
        {
            GroupType = type;
        }

        public GroupType GroupType { get; }
    }
}
