/*
 * Flattens an element's geometry into a list of points used for extent calculations.
 * GetWorldVertices reads the geometry at fine detail without invisible objects and hands it to
 * Collect, which walks it recursively. Solid faces are triangulated, mesh vertices copied, nested
 * instances descended into, and curves and polylines turned into points. Corners shared by faces
 * or triangles appear more than once, which leaves minimum and maximum extents unchanged.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace CreateSections
{
    internal static class GeomVerts
    {
        /// <summary>Возвращает вершины элемента в МИРОВЫХ координатах.</summary>
        public static List<XYZ> GetWorldVertices(Element e)
        {
            var opt = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine
            };

            var geo = e.get_Geometry(opt);
            // The starting capacity of 1024 only sizes the buffer; the list grows as needed.
            var acc = new List<XYZ>(1024);
            // Starts from identity; instance geometry comes already transformed, so every point
            // ends in world coordinates.
            Collect(geo, Transform.Identity, acc);
            return acc;
        }

        private static void Collect(GeometryElement ge, Transform acc, List<XYZ> dst)
        {
            if (ge is null) return;

            foreach (var obj in ge)
            {
                // A solid with no faces falls through to the later checks, none of which match it,
                // so it adds nothing.
                if (obj is Solid s && s.Faces.Size > 0)
                {
                    foreach (Face f in s.Faces)
                    {
                        // Triangulate can return null, and that face is then skipped.
                        var m = f.Triangulate();
                        if (m is null) continue;

                        int n = m.Vertices.Count;
                        for (int i = 0; i < n; i++)
                            dst.Add(acc.OfPoint(m.Vertices[i]));
                    }
                    continue;
                }

                if (obj is Mesh mesh)
                {
                    int n = mesh.Vertices.Count;
                    for (int i = 0; i < n; i++)
                        dst.Add(acc.OfPoint(mesh.Vertices[i]));
                    continue;
                }

                if (obj is GeometryInstance gi)
                {
                    // Instance geometry already carries the instance transform, so only the
                    // parent transform is applied on top of it.
                    Collect(gi.GetInstanceGeometry(), acc, dst);
                    continue;
                }

                // Фолбэк для 2D-геометрии — чтобы не оставлять нетронутой
                if (obj is Curve c)
                {
                    // Tessellate returns points along the curve with both ends included.
                    var pts = c.Tessellate(); // IList<XYZ>
                    for (int i = 0; i < pts.Count; i++)
                        dst.Add(acc.OfPoint(pts[i]));
                    continue;
                }

                if (obj is PolyLine pl)
                {
                    var pts = pl.GetCoordinates();
                    for (int i = 0; i < pts.Count; i++)
                        dst.Add(acc.OfPoint(pts[i]));
                }
            }
        }
    }
}
