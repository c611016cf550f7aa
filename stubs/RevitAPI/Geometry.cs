// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
// Plain geometry with exact maths: points and vectors, transforms, lines, planes, and solids that are prisms
// extruded from one planar loop (real planar faces, edges, areas and volume).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        internal XYZ Add(XYZ v) => new XYZ(X + v.X, Y + v.Y, Z + v.Z);
        internal XYZ Subtract(XYZ v) => new XYZ(X - v.X, Y - v.Y, Z - v.Z);
        public XYZ Multiply(double k) => new XYZ(X * k, Y * k, Z * k);
        internal XYZ Divide(double k) => new XYZ(X / k, Y / k, Z / k);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;
        public XYZ CrossProduct(XYZ v) => new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ p) => Subtract(p).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsAlmostEqualTo(XYZ p) => DistanceTo(p) <= 1e-9;

        public XYZ Normalize()
        {
            double len = GetLength();
            return len < 1e-12 ? Zero : Divide(len);
        }

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator *(XYZ a, double k) => a.Multiply(k);
        public static XYZ operator *(double k, XYZ a) => a.Multiply(k);
        public static XYZ operator /(XYZ a, double k) => a.Divide(k);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    /// <summary>An affine frame: origin and three basis vectors (not necessarily orthonormal).</summary>
    public class Transform
    {
        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };

        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;

        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        internal XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;

        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ)
        };

        public Transform Inverse
        {
            get
            {
                // Rows of the inverse of the basis matrix [X Y Z] are the cross products over the determinant.
                double det = BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
                if (Math.Abs(det) < 1e-15) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is not invertible.");
                var r0 = BasisY.CrossProduct(BasisZ) / det;
                var r1 = BasisZ.CrossProduct(BasisX) / det;
                var r2 = BasisX.CrossProduct(BasisY) / det;
                var inv = new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X),
                    BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                    BasisZ = new XYZ(r0.Z, r1.Z, r2.Z)
                };
                inv.Origin = inv.OfVector(Origin).Negate();
                return inv;
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
    }

    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    public abstract class GeometryObject
    {
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { _items = items.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Geometry of a family symbol placed by a transform.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _symbolGeometry;

        public GeometryInstance(IEnumerable<GeometryObject> symbolGeometry, Transform transform)
        {
            _symbolGeometry = new GeometryElement(symbolGeometry);
            Transform = transform;
        }

        public Transform Transform { get; }

        public GeometryElement GetInstanceGeometry() => new GeometryElement(_symbolGeometry.Select(g =>
            g is Solid s ? s.CreateTransformed(Transform) : g is Curve c ? c.CreateTransformed(Transform) : g));
    }

    public class Reference
    {
        internal Reference(ElementId elementId, string key, XYZ globalPoint = null)
        {
            ElementId = elementId;
            Key = key;
            GlobalPoint = globalPoint;
        }

        public Reference(Element element) : this(element.Id, element.Id.Value.ToString(CultureInfo.InvariantCulture)) { }

        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; }
        internal string Key { get; }

        public string ConvertToStableRepresentation(Document document) => Key;
    }

    public class IntersectionResult
    {
        internal IntersectionResult(double parameter) { Parameter = parameter; }
        public double Parameter { get; }
    }

    public abstract class Curve : GeometryObject
    {
        public Reference Reference { get; internal set; }
        public abstract double Length { get; }
        public abstract XYZ GetEndPoint(int index);
        public abstract double GetEndParameter(int index);
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract Transform ComputeDerivatives(double parameter, bool normalized);
        public abstract IntersectionResult Project(XYZ point);
        public abstract IList<XYZ> Tessellate();
        public abstract Curve CreateTransformed(Transform transform);
    }

    /// <summary>A bound line, parameterised by length from its start (0 .. Length).</summary>
    public class Line : Curve
    {
        private readonly XYZ _p0;
        private readonly XYZ _p1;

        private Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, endpoint2);
        }

        public XYZ Direction => (_p1 - _p0).Normalize();
        public override double Length => _p0.DistanceTo(_p1);
        public override XYZ GetEndPoint(int index) => index == 0 ? _p0 : _p1;
        public override double GetEndParameter(int index) => index == 0 ? 0.0 : Length;
        public override XYZ Evaluate(double parameter, bool normalized) => _p0 + Direction * (normalized ? parameter * Length : parameter);

        public override Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var t = Transform.Identity;
            t.Origin = Evaluate(parameter, normalized);
            t.BasisX = normalized ? _p1 - _p0 : Direction;
            t.BasisY = XYZ.Zero;
            t.BasisZ = XYZ.Zero;
            return t;
        }

        public override IntersectionResult Project(XYZ point)
        {
            double t = Math.Max(0, Math.Min(Length, (point - _p0).DotProduct(Direction)));
            return new IntersectionResult(t);
        }

        public override IList<XYZ> Tessellate() => new List<XYZ> { _p0, _p1 };
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_p0), transform.OfPoint(_p1)) { Reference = Reference };
        internal Line WithReference(Reference reference) => new Line(_p0, _p1) { Reference = reference };
    }

    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> _points;
        private PolyLine(IEnumerable<XYZ> points) { _points = points.ToList(); }
        public IList<XYZ> GetCoordinates() => _points.ToList();
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();
        /// <summary>Adds a curve that starts where the last one ends; any other curve is refused, as in Revit.</summary>
        public void Append(Curve curve)
        {
            if (_curves.Count > 0 && !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not contiguous with the curves in the loop.");
            _curves.Add(curve);
        }
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Plane : GeometryObject
    {
        private Plane(XYZ normal, XYZ origin)
        {
            Normal = normal.Normalize();
            Origin = origin;
            // Any unit vector perpendicular to the normal serves as XVec; YVec completes the right-handed frame.
            var helper = Math.Abs(Normal.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            XVec = helper.CrossProduct(Normal).Normalize();
            YVec = Normal.CrossProduct(XVec).Normalize();
        }

        public XYZ Normal { get; }
        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal, origin);
    }

    public class Mesh : GeometryObject
    {
        internal Mesh(IList<XYZ> vertices) { Vertices = vertices.ToList(); }
        public IList<XYZ> Vertices { get; }
    }

    public class Edge : GeometryObject
    {
        private readonly Line _line;
        internal Edge(Line line) { _line = line; }
        public Reference Reference { get; internal set; }
        public Curve AsCurve() => _line;

        /// <summary>The edge's curve running the way the face's loop goes around it.</summary>
        public Curve AsCurveFollowingFace(Face faceForDir) =>
            faceForDir is PlanarFace pf && !pf.HasSide(_line.GetEndPoint(0), _line.GetEndPoint(1))
                ? Line.CreateBound(_line.GetEndPoint(1), _line.GetEndPoint(0)).WithReference(_line.Reference)
                : _line;
        public IList<XYZ> Tessellate() => _line.Tessellate();
    }

    public abstract class Face : GeometryObject
    {
        public abstract double Area { get; }
        public EdgeArrayArray EdgeLoops { get; internal set; } = new EdgeArrayArray();
        public Reference Reference { get; internal set; }
        public abstract Mesh Triangulate();
    }

    public class PlanarFace : Face
    {
        private readonly List<XYZ> _corners;

        internal PlanarFace(List<XYZ> corners, XYZ normal)
        {
            _corners = corners;
            FaceNormal = normal.Normalize();
            Origin = corners[0];
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public override double Area => Solid.PolygonNormal(_corners).GetLength() / 2.0;
        public override Mesh Triangulate() => new Mesh(_corners);

        /// <summary>Whether the face's loop goes from a to b along one of its sides.</summary>
        internal bool HasSide(XYZ a, XYZ b) =>
            Enumerable.Range(0, _corners.Count).Any(i => _corners[i].IsAlmostEqualTo(a) && _corners[(i + 1) % _corners.Count].IsAlmostEqualTo(b));
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<Face> _items;
        internal FaceArray(IEnumerable<Face> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> _items;
        internal EdgeArray(IEnumerable<Edge> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable
    {
        private readonly List<EdgeArray> _items;
        internal EdgeArrayArray(params EdgeArray[] items) { _items = items.ToList(); }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>
    /// A prism: a planar polygon extruded along a vector. Faces are the bottom, the top and one quad per side;
    /// edges are the bottom, top and side edges. With an owner, faces and edges carry references to it.
    /// </summary>
    public class Solid : GeometryObject
    {
        private readonly List<XYZ> _loop;
        private readonly XYZ _extrusion;
        private readonly Element _owner;
        private readonly int _index;

        internal Solid(IEnumerable<XYZ> loop, XYZ extrusion, Element owner = null, int index = 0)
        {
            _loop = loop.ToList();
            _extrusion = extrusion;
            _owner = owner;
            _index = index;
            Build();
        }

        public FaceArray Faces { get; private set; }
        public EdgeArray Edges { get; private set; }
        public double Volume => Math.Abs(PolygonNormal(_loop).DotProduct(_extrusion)) / 2.0;

        internal IEnumerable<XYZ> Vertices => _loop.Concat(_loop.Select(p => p + _extrusion));

        /// <summary>The same prism moved by a transform, keeping its owner.</summary>
        internal Solid CreateTransformed(Transform t) => new Solid(_loop.Select(t.OfPoint), t.OfVector(_extrusion), _owner, _index);

        /// <summary>The same prism, its faces and edges referring to an element.</summary>
        internal Solid WithOwner(Element owner, int index) => new Solid(_loop, _extrusion, owner, index);

        /// <summary>Newell's normal of a polygon; its length is twice the polygon's area.</summary>
        internal static XYZ PolygonNormal(IList<XYZ> pts)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z);
        }

        private void Build()
        {
            int n = _loop.Count;
            var top = _loop.Select(p => p + _extrusion).ToList();
            var bottomEdges = Enumerable.Range(0, n).Select(i => NewEdge(_loop[i], _loop[(i + 1) % n], "b" + i)).ToList();
            var topEdges = Enumerable.Range(0, n).Select(i => NewEdge(top[i], top[(i + 1) % n], "t" + i)).ToList();
            var sideEdges = Enumerable.Range(0, n).Select(i => NewEdge(_loop[i], top[i], "s" + i)).ToList();
            Edges = new EdgeArray(bottomEdges.Concat(topEdges).Concat(sideEdges));

            // Outward normals: the bottom faces against the extrusion, the top with it, the sides away from the axis.
            var loopNormal = PolygonNormal(_loop).Normalize();
            if (loopNormal.DotProduct(_extrusion) < 0) loopNormal = loopNormal.Negate();
            var centre = _loop.Aggregate(XYZ.Zero, (s, p) => s + p) / n;
            var faces = new List<Face>
            {
                NewFace(_loop, loopNormal.Negate(), bottomEdges, "bottom"),
                NewFace(top, loopNormal, topEdges, "top")
            };
            for (int i = 0; i < n; i++)
            {
                var a = _loop[i];
                var b = _loop[(i + 1) % n];
                var normal = (b - a).CrossProduct(_extrusion).Normalize();
                if (normal.DotProduct(a - centre) < 0) normal = normal.Negate();
                faces.Add(NewFace(new List<XYZ> { a, b, b + _extrusion, a + _extrusion }, normal,
                    new List<Edge> { bottomEdges[i], sideEdges[(i + 1) % n], topEdges[i], sideEdges[i] }, "side" + i));
            }
            Faces = new FaceArray(faces);
        }

        private Edge NewEdge(XYZ a, XYZ b, string key)
        {
            var line = Line.CreateBound(a, b);
            var edge = new Edge(line);
            if (_owner != null)
            {
                edge.Reference = new Reference(_owner.Id, RefKey(key) + ":LINEAR");
                line.Reference = edge.Reference;
            }
            return edge;
        }

        private Face NewFace(List<XYZ> corners, XYZ normal, List<Edge> edges, string key)
        {
            var face = new PlanarFace(corners, normal) { EdgeLoops = new EdgeArrayArray(new EdgeArray(edges)) };
            if (_owner != null) face.Reference = new Reference(_owner.Id, RefKey(key) + ":SURFACE");
            return face;
        }

        private string RefKey(string key) => _owner.Id.Value.ToString(CultureInfo.InvariantCulture) + ":" + _index + ":" + key;
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>Extrudes the first (outer) loop; further loops would be holes, which these prisms do not model.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            var loop = profileLoops[0].Select(c => c.GetEndPoint(0)).ToList();
            return new Solid(loop, extrusionDir.Normalize() * extrusionDist);
        }
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    /// <summary>
    /// Booleans of the stand-in work on the solids' axis-aligned bounding boxes: the intersection is the box
    /// where they overlap, null when they are apart or only touch.
    /// </summary>
    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            if (booleanType != BooleanOperationsType.Intersect)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The stand-in computes intersections only.");
            var a = solid0.Vertices.ToList();
            var b = solid1.Vertices.ToList();
            double x0 = Math.Max(a.Min(p => p.X), b.Min(p => p.X)), x1 = Math.Min(a.Max(p => p.X), b.Max(p => p.X));
            double y0 = Math.Max(a.Min(p => p.Y), b.Min(p => p.Y)), y1 = Math.Min(a.Max(p => p.Y), b.Max(p => p.Y));
            double z0 = Math.Max(a.Min(p => p.Z), b.Min(p => p.Z)), z1 = Math.Min(a.Max(p => p.Z), b.Max(p => p.Z));
            if (x1 - x0 < 1e-9 || y1 - y0 < 1e-9 || z1 - z0 < 1e-9) return null;
            var rect = new[] { new XYZ(x0, y0, z0), new XYZ(x1, y0, z0), new XYZ(x1, y1, z0), new XYZ(x0, y1, z0) };
            return new Solid(rect, new XYZ(0, 0, z1 - z0));
        }
    }

    public class Location
    {
    }

    public class LocationCurve : Location
    {
        internal LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
    }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; }
    }
}
