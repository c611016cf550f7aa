// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
// Model elements with plain prism geometry. Their constructors are the stand-in's way for tests and the
// example to put elements into a Document (Revit makes them through its own UI and creation calls).
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        public Level(Document document, string name, double elevation) : base(document, BuiltInCategory.OST_Levels, name)
        {
            Elevation = elevation;
        }

        public double Elevation { get; }
    }

    /// <summary>An element whose geometry is one prism; the prism's faces and edges refer to the element.</summary>
    public abstract class PrismElement : Element
    {
        private Solid _solid;

        protected PrismElement(Document document, BuiltInCategory category, string name) : base(document, category, name) { }

        protected void SetPrism(IEnumerable<XYZ> loop, XYZ extrusion) => _solid = new Solid(loop, extrusion);

        /// <summary>
        /// The Options argument is ignored in this stub, unlike Revit, where options such as detail
        /// level and view change the geometry returned.
        /// </summary>
        public override GeometryElement get_Geometry(Options options) =>
            _solid == null ? null : new GeometryElement(new GeometryObject[] { _solid.WithOwner(this, 0) });
    }

    public class HostObject : PrismElement
    {
        protected HostObject(Document document, BuiltInCategory category, string name) : base(document, category, name) { }
    }

    /// <summary>A straight wall: its axis, width and height above a level (WALL_* parameters as Revit has them).</summary>
    public class Wall : HostObject
    {
        public Wall(Document document, Line axis, double width, double height, Level baseLevel = null, double baseOffset = 0)
            : base(document, BuiltInCategory.OST_Walls, "Стена " + width * 304.8)
        {
            Location = new LocationCurve(axis);
            Width = width;
            Orientation = axis.Direction.CrossProduct(XYZ.BasisZ).Normalize();
            AddBuiltIn(BuiltInParameter.WALL_BASE_CONSTRAINT, "Зависимость снизу", StorageType.ElementId, baseLevel?.Id ?? ElementId.InvalidElementId);
            AddBuiltIn(BuiltInParameter.WALL_HEIGHT_TYPE, "Зависимость сверху", StorageType.ElementId, ElementId.InvalidElementId);
            AddBuiltIn(BuiltInParameter.WALL_BASE_OFFSET, "Смещение снизу", StorageType.Double, baseOffset);
            AddBuiltIn(BuiltInParameter.WALL_TOP_OFFSET, "Смещение сверху", StorageType.Double, 0.0);
            AddBuiltIn(BuiltInParameter.WALL_USER_HEIGHT_PARAM, "Неприсоединенная высота", StorageType.Double, height);
            AddBuiltIn(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, "Толщина", StorageType.Double, width, readOnly: true);

            double z = (baseLevel?.Elevation ?? 0) + baseOffset;
            var a = axis.GetEndPoint(0);
            var b = axis.GetEndPoint(1);
            var half = Orientation * (width / 2);
            var lift = new XYZ(0, 0, z - a.Z);
            SetPrism(new[] { a - half + lift, b - half + lift, b + half + lift, a + half + lift }, new XYZ(0, 0, height));
        }

        public double Width { get; }
        public XYZ Orientation { get; }
    }

    /// <summary>A slab: its outline at the top and its thickness downwards; its type has one layer of that thickness.</summary>
    public class Floor : HostObject
    {
        public Floor(Document document, IList<XYZ> topOutline, double thickness)
            : base(document, BuiltInCategory.OST_Floors, "Перекрытие " + thickness * 304.8)
        {
            FloorType = new FloorType(document, Name, thickness);
            AddBuiltIn(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, "Толщина", StorageType.Double, thickness, readOnly: true);
            SetPrism(topOutline, new XYZ(0, 0, -thickness));
        }

        public FloorType FloorType { get; }
    }

    public class FloorType : ElementType
    {
        private readonly CompoundStructure _structure;

        internal FloorType(Document document, string name, double thickness) : base(document, BuiltInCategory.OST_Floors, name)
        {
            _structure = new CompoundStructure(thickness);
        }

        public CompoundStructure GetCompoundStructure() => _structure;
    }

    public class CompoundStructure
    {
        private readonly double _width;
        internal CompoundStructure(double width) { _width = width; }
        public double GetWidth() => _width;
    }

    public class CurveElement : Element
    {
        private CurveElement(Document document, Curve curve) : base(document, BuiltInCategory.INVALID) { GeometryCurve = curve; }
        public Curve GeometryCurve { get; }
    }

    public class FamilySymbol : ElementType
    {
        public FamilySymbol(Document document, BuiltInCategory category, string familyName, string name)
            : base(document, category, name)
        {
            FamilyName = familyName;
        }

        public string FamilyName { get; }
        public bool IsActive { get; private set; }
        /// <summary>
        /// Activation works here without an open transaction, unlike Revit, where activating a
        /// symbol changes the document and needs one.
        /// </summary>
        public void Activate() => IsActive = true;
    }

    public class Instance : PrismElement
    {
        protected Instance(Document document, BuiltInCategory category, string name) : base(document, category, name) { }
    }

    /// <summary>
    /// A family instance: a column (a box standing on its point), a beam (a box hanging below its line) or any
    /// point-based box of its symbol's category.
    /// </summary>
    public class FamilyInstance : Instance
    {
        private readonly FamilySymbol _symbol;

        public FamilyInstance(Document document, FamilySymbol symbol, XYZ point, double width, double depth, double height)
            : base(document, symbol.Category.BuiltInCategory, symbol.Name)
        {
            _symbol = symbol;
            Location = new LocationPoint(point);
            StructuralType = symbol.Category.BuiltInCategory == BuiltInCategory.OST_StructuralColumns ? StructuralType.Column : StructuralType.NonStructural;
            HandOrientation = XYZ.BasisX;
            SetPrism(Rectangle(point, XYZ.BasisX * (width / 2), XYZ.BasisY * (depth / 2)), new XYZ(0, 0, height));
        }

        public FamilyInstance(Document document, FamilySymbol symbol, Line line, double width, double height)
            : base(document, symbol.Category.BuiltInCategory, symbol.Name)
        {
            _symbol = symbol;
            Location = new LocationCurve(line);
            StructuralType = StructuralType.Beam;
            HandOrientation = line.Direction;
            var side = line.Direction.CrossProduct(XYZ.BasisZ).Normalize() * (width / 2);
            var a = line.GetEndPoint(0);
            var b = line.GetEndPoint(1);
            SetPrism(new[] { a - side, b - side, b + side, a + side }, new XYZ(0, 0, -height));
        }

        /// <summary>A line-based detail item drawn in one view.</summary>
        internal FamilyInstance(Document document, FamilySymbol symbol, Line line, View view)
            : base(document, symbol.Category.BuiltInCategory, symbol.Name)
        {
            _symbol = symbol;
            Location = new LocationCurve(line);
            OwnerViewId = view.Id;
            HandOrientation = line.Direction;
        }

        public StructuralType StructuralType { get; }
        public XYZ HandOrientation { get; }
        public override ElementId GetTypeId() => _symbol.Id;

        private static IEnumerable<XYZ> Rectangle(XYZ c, XYZ hx, XYZ hy) => new[] { c - hx - hy, c + hx - hy, c + hx + hy, c - hx + hy };
    }

    /// <summary>A shape given by other software: whatever geometry SetShape received, in one category.</summary>
    public class DirectShape : Element
    {
        private List<GeometryObject> _shape = new List<GeometryObject>();

        private DirectShape(Document document, BuiltInCategory category) : base(document, category) { }

        public string ApplicationId { get; set; }
        public string ApplicationDataId { get; set; }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            // Any category id is accepted and cast here, unlike Revit, which throws for categories
            // that a DirectShape may not use.
            document.EnsureModifiable();
            return new DirectShape(document, (BuiltInCategory)categoryId.Value);
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Document.EnsureModifiable();
            // The shape is stored as given, without the validity check that Revit makes before it
            // accepts DirectShape geometry.
            _shape = shape.ToList();
        }

        public override GeometryElement get_Geometry(Options options) =>
            new GeometryElement(_shape.Select((g, i) => g is Solid s ? s.WithOwner(this, i) : g));
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}
