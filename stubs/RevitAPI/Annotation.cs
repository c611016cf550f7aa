// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
// Annotations owned by a view: linear dimensions, spot elevations, tags and line-based detail items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// This stub has only two members, with its own numbering, while Revit's DimensionStyleType has
    /// more styles, such as angular and radial.
    /// </summary>
    public enum DimensionStyleType { Linear = 1, SpotElevation = 7 }

    public class DimensionType : ElementType
    {
        public DimensionType(Document document, string name, DimensionStyleType styleType) : base(document, BuiltInCategory.INVALID, name)
        {
            StyleType = styleType;
        }

        public DimensionStyleType StyleType { get; }
    }

    public class SpotDimensionType : DimensionType
    {
        public SpotDimensionType(Document document, string name) : base(document, name, DimensionStyleType.SpotElevation) { }
    }

    public class ReferenceArray : IEnumerable
    {
        private readonly List<Reference> _items = new List<Reference>();
        public void Append(Reference reference) => _items.Add(reference);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>An element whose type can change to another of the same kind.</summary>
    public abstract class TypedAnnotation : Element
    {
        private ElementId _typeId;

        protected TypedAnnotation(Document document, BuiltInCategory category, View view, ElementId typeId) : base(document, category)
        {
            OwnerViewId = view.Id;
            _typeId = typeId ?? ElementId.InvalidElementId;
        }

        public override ElementId GetTypeId() => _typeId;

        public ElementId ChangeTypeId(ElementId typeId)
        {
            var type = Document.GetElement(typeId) as ElementType;
            var current = Document.GetElement(_typeId);
            if (type == null || (current != null && current.GetType() != type.GetType()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not valid for this element.");
            Document.Change(() => _typeId, v => _typeId = v, typeId);
            return _typeId;
        }
    }

    /// <summary>A linear dimension in the view.</summary>
    public class Dimension : TypedAnnotation
    {
        internal Dimension(Document document, View view, ElementId typeId)
            : base(document, BuiltInCategory.OST_Dimensions, view, typeId)
        {
        }

        public DimensionType DimensionType => Document.GetElement(GetTypeId()) as DimensionType;
    }

    /// <summary>A spot elevation on a face: the height of its point.</summary>
    public class SpotDimension : TypedAnnotation
    {
        internal SpotDimension(Document document, View view, Reference reference, XYZ origin, ElementId typeId)
            : base(document, BuiltInCategory.OST_SpotElevations, view, typeId)
        {
            Reference = reference;
            Origin = origin;
        }

        public Reference Reference { get; }
        public XYZ Origin { get; }
    }

    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }
    public enum TagOrientation { Horizontal = 0, Vertical = 1 }
    public enum LeaderEndCondition { Attached = 0, Free = 1 }

    /// <summary>A tag of an element in a view; its type is the first tag type of the element's tag category.</summary>
    public class IndependentTag : TypedAnnotation
    {
        /// <summary>
        /// The tag's category is left INVALID and referenceToTag is not kept, so this tag cannot
        /// say which element it tags, unlike a Revit tag.
        /// </summary>
        private IndependentTag(Document document, View view, Reference reference, XYZ point, ElementId typeId)
            : base(document, BuiltInCategory.INVALID, view, typeId)
        {
            Location = new LocationPoint(point);
        }

        public bool HasLeader { get; set; }
        public LeaderEndCondition LeaderEndCondition { get; set; }

        /// <summary>
        /// tagMode and tagOrientation are ignored in this stub; in Revit they choose how the tag
        /// type is picked and whether the tag reads horizontally or vertically.
        /// </summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
            TagMode tagMode, TagOrientation tagOrientation, XYZ point)
        {
            document.EnsureModifiable();
            var element = document.GetElement(referenceToTag?.ElementId);
            if (!(document.GetElement(ownerDBViewId) is View view) || element == null || element.Category == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The reference cannot be tagged in this view.");
            // Only rebar gets a tag category in this stub, and any other element searches INVALID,
            // whereas Revit takes the loaded tag type of that element's own category.
            var tagCategory = element.Category.BuiltInCategory == BuiltInCategory.OST_Rebar ? BuiltInCategory.OST_RebarTags : BuiltInCategory.INVALID;
            var tagType = new FilteredElementCollector(document).OfCategory(tagCategory).OfClass(typeof(FamilySymbol)).FirstOrDefault()
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No tag type is loaded for the element's category.");
            return new IndependentTag(document, view, referenceToTag, point, tagType.Id) { HasLeader = addLeader };
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        /// <summary>
        /// A linear dimension along the line; each reference must be a straight edge or bar of an element that runs
        /// across the line (perpendicular to it), as Revit asks of the references it measures between.
        /// </summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            _document.EnsureModifiable();
            var refs = references.Cast<Reference>().ToList();
            if (refs.Count < 2)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs at least two references.");
            foreach (var r in refs)
            {
                var curve = _document.GetElement(r.ElementId)?.GetGeometryObjectFromReference(r);
                var measured = (curve as Edge)?.AsCurve() as Line ?? curve as Line;
                if (measured == null || Math.Abs(measured.Direction.DotProduct(line.Direction)) > 1e-6)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The references are not valid for a dimension along this line.");
            }
            var type = new FilteredElementCollector(_document).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear);
            return new Dimension(_document, view, type?.Id);
        }

        /// <summary>A spot elevation at origin on a face of an element.</summary>
        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            _document.EnsureModifiable();
            if (!(_document.GetElement(reference?.ElementId)?.GetGeometryObjectFromReference(reference) is PlanarFace))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not a face.");
            var type = new FilteredElementCollector(_document).OfClass(typeof(SpotDimensionType)).FirstOrDefault();
            return new SpotDimension(_document, view, reference, origin, type?.Id);
        }

        /// <summary>A line-based detail item in the view.</summary>
        public FamilyInstance NewFamilyInstance(Line line, FamilySymbol symbol, View specView)
        {
            _document.EnsureModifiable();
            if (!symbol.IsActive)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            return new FamilyInstance(_document, symbol, line, specView);
        }
    }
}
