using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitDirectShape
{
    public static class GeometryHelpers
    {
        /// <summary>1 mm, in feet: how far a point may lie off the polygon's plane, and how close two consecutive points may be.</summary>
        private const double PlaneTolerance = 1.0 / 304.8;

        /// <summary>
        /// The plane of a polygon (normal by Newell's method, origin at its first point). False, with the reason
        /// in err, for fewer than three points, consecutive points closer than 1 mm (a repeated node, whose
        /// zero-length edge could not be built), collinear points or a point off the plane.
        /// </summary>
        public static bool TryGetPlane(List<XYZ> pts, out Plane plane, out string err)
        {
            plane = null;
            err = null;
            if (pts == null || pts.Count < 3)
            {
                err = "меньше трёх точек";
                return false;
            }

            for (int i = 0; i < pts.Count; i++)
            {
                int next = (i + 1) % pts.Count;
                if (pts[i].DistanceTo(pts[next]) < PlaneTolerance)
                {
                    err = $"точки {i + 1} и {next + 1} ближе 1 мм";
                    return false;
                }
            }

            var normal = NewellNormal(pts);
            if (normal.GetLength() < 1e-9)
            {
                err = "точки лежат на одной прямой";
                return false;
            }

            var candidate = Plane.CreateByNormalAndOrigin(normal, pts[0]);
            for (int i = 0; i < pts.Count; i++)
            {
                double off = Math.Abs((pts[i] - candidate.Origin).DotProduct(candidate.Normal));
                if (off > PlaneTolerance)
                {
                    err = $"точка {i + 1} вне плоскости на {off * 304.8:F1} мм";
                    return false;
                }
            }

            plane = candidate;
            return true;
        }

        /// <summary>The polygon extruded by height along its normal, as a DirectShape of the category.</summary>
        public static DirectShape CreateDirectShapeExtrudedFromPolygon(Document doc, List<XYZ> pts, BuiltInCategory category, double height)
        {
            var loop = new CurveLoop();
            for (int i = 0; i < pts.Count; i++)
                loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));

            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, NewellNormal(pts).Normalize(), height);
            var ds = DirectShape.CreateElement(doc, new ElementId(category));
            ds.SetShape(new List<GeometryObject> { solid });
            return ds;
        }

        /// <summary>Twice the polygon's area along its normal; zero for collinear points.</summary>
        private static XYZ NewellNormal(List<XYZ> pts)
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
    }
}
