// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
// Path reinforcement: its bars run across the path, every PATH_REIN_SPACING, PATH_REIN_LENGTH_1 long, on the side
// T × N of the path (T its direction, N the host's normal: up for a floor, Orientation for a wall), or on the
// other side when flipped. They are one RebarInSystem that depends on it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Structure
{
    public class RebarBarType : ElementType
    {
        public RebarBarType(Document document, string name, double barDiameter) : base(document, BuiltInCategory.INVALID, name)
        {
            AddBuiltIn(BuiltInParameter.REBAR_BAR_DIAMETER, "Диаметр стержня", StorageType.Double, barDiameter);
        }
    }

    public class PathReinforcement : Element
    {
        private readonly List<Line> _path;
        private readonly bool _flip;
        private readonly XYZ _hostNormal;

        private PathReinforcement(Document document, Element host, List<Line> path, bool flip, ElementId barTypeId)
            : base(document, BuiltInCategory.INVALID, "Армирование по траектории")
        {
            _path = path;
            _flip = flip;
            _hostNormal = host is Wall wall ? wall.Orientation : XYZ.BasisZ;
            AddBuiltIn(BuiltInParameter.HOST_ID_PARAM, "Основа", StorageType.ElementId, host.Id, readOnly: true);
            AddBuiltIn(BuiltInParameter.PATH_REIN_TYPE_1, "Тип стержня", StorageType.ElementId, barTypeId);
            AddBuiltIn(BuiltInParameter.PATH_REIN_SPACING, "Шаг", StorageType.Double, 200 / 304.8);
            AddBuiltIn(BuiltInParameter.PATH_REIN_LENGTH_1, "Длина основного стержня", StorageType.Double, 1000 / 304.8);
            AddBuiltIn(BuiltInParameter.PATH_REIN_ADDL_OFFSET, "Дополнительное смещение", StorageType.Double, 0.0);
            AddBuiltIn(BuiltInParameter.NUMBER_PARTITION_PARAM, "Раздел", StorageType.String, string.Empty);
        }

        public static PathReinforcement Create(Document document, Element hostElement, IList<Curve> curveArray, bool flip,
            ElementId pathReinforcementTypeId, ElementId rebarBarTypeId, ElementId startHookTypeId, ElementId endHookTypeId)
        {
            document.EnsureModifiable();
            if (!(hostElement is Floor) && !(hostElement is Wall))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The host must be a floor or a wall.");
            if (curveArray == null || curveArray.Count == 0 || curveArray.Any(c => !(c is Line)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The path must be one or more lines.");
            if (!(document.GetElement(rebarBarTypeId) is RebarBarType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("rebarBarTypeId is not a bar type.");
            var pr = new PathReinforcement(document, hostElement, curveArray.Cast<Line>().ToList(), flip, rebarBarTypeId);
            new RebarInSystem(document, pr);
            return pr;
        }

        /// <summary>The path's lines.</summary>
        public override GeometryElement get_Geometry(Options options) => new GeometryElement(_path);

        /// <summary>The bars: across each path line, from its start, every spacing.</summary>
        internal List<Line> Bars()
        {
            double spacing = get_Parameter(BuiltInParameter.PATH_REIN_SPACING).AsDouble();
            double length = get_Parameter(BuiltInParameter.PATH_REIN_LENGTH_1).AsDouble();
            var bars = new List<Line>();
            foreach (var line in _path)
            {
                var side = line.Direction.CrossProduct(_hostNormal).Normalize() * (_flip ? -length : length);
                for (double t = 0; t <= line.Length + 1e-9; t += Math.Max(spacing, 1e-3))
                {
                    var p = line.Evaluate(t, false);
                    bars.Add(Line.CreateBound(p, p + side));
                }
            }
            return bars;
        }
    }

    /// <summary>A set of straight bars (the stand-in's way to make one is its constructor); each bar is a line with its own reference.</summary>
    public class Rebar : Element
    {
        private readonly List<Line> _bars;

        public Rebar(Document document, IList<Line> bars, ElementId shapeId = null) : base(document, BuiltInCategory.OST_Rebar, "Арматура")
        {
            _bars = bars.ToList();
            AddBuiltIn(BuiltInParameter.REBAR_SHAPE, "Форма", StorageType.ElementId, shapeId ?? ElementId.InvalidElementId);
        }

        public int Quantity => _bars.Count;

        public override GeometryElement get_Geometry(Options options) =>
            new GeometryElement(_bars.Select((b, i) => (GeometryObject)b.WithReference(new Reference(Id, Id.Value + ":bar" + i + ":LINEAR"))));
    }

    /// <summary>The bars of a path reinforcement, as one element.</summary>
    public class RebarInSystem : Element
    {
        private readonly PathReinforcement _system;

        internal RebarInSystem(Document document, PathReinforcement system) : base(document, BuiltInCategory.OST_Rebar, "Стержни")
        {
            _system = system;
            DependsOn = system.Id;
            var barType = document.GetElement(system.get_Parameter(BuiltInParameter.PATH_REIN_TYPE_1).AsElementId());
            AddBuiltIn(BuiltInParameter.REBAR_BAR_DIAMETER, "Диаметр стержня", StorageType.Double,
                barType.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER).AsDouble(), readOnly: true);
        }

        public int Quantity => _system.Bars().Count;

        public override GeometryElement get_Geometry(Options options) =>
            new GeometryElement(_system.Bars().Select((b, i) => (GeometryObject)b.WithReference(new Reference(Id, Id.Value + ":bar" + i + ":LINEAR"))));
    }
}
