/*
 * Reads host geometry for path reinforcement: it lists DirectShape elements visible in the active
 * view and turns a wall or slab into a HostConstruct holding its kind, thickness in millimetres,
 * the plane of one chosen face and that face's edge loops. ReadHostConstruct first works out the
 * thickness from the floor type's layer structure, a thickness or width parameter, or, for slabs,
 * the vertical span of horizontal faces found by TryGetThicknessFromGeometry. It then reads the
 * element's geometry as seen in the active view and takes the outline from the first solid that
 * yields a suitable planar face.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using LIRA_PathReinf.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using QuaviBex.RevitCommon;

namespace LIRA_PathReinf
{
    public static class GeometryHelpers
    {
        private static double TryGetThicknessFromGeometry(Element el)
        {
            var opts = new Options
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Fine
            };
            var ge = el.get_Geometry(opts);
            if (ge == null)
                return 0.0;

            // Min and max start at the extremes so the first horizontal face sets both.
            double maxZ = double.MinValue;
            double minZ = double.MaxValue;

            foreach (GeometryObject obj in ge)
            {
                if (!(obj is Solid s) || s.Faces.Size <= 0)
                    continue;

                foreach (Face f in s.Faces)
                {
                    if (!(f is PlanarFace pf))
                        continue;

                    var n = pf.FaceNormal;
                    // Only faces whose normal is within about 25° of vertical count as top or
                    // bottom surfaces.
                    if (Math.Abs(n.Z) <= 0.9)
                        continue;

                    var oZ = pf.Origin.Z;
                    if (oZ > maxZ) maxZ = oZ;
                    if (oZ < minZ) minZ = oZ;
                }
            }

            // The span between the highest and lowest such face is the thickness, e.g. faces at
            // 10.0 and 9.33 ft give 0.67 ft; one level only, or no such face, gives 0.
            if (maxZ > minZ && maxZ < 1e10 && minZ > -1e10)
                return maxZ - minZ;

            return 0.0;
        }

        public static List<DirectShape> CollectDsOnActiveView(Document doc)
        {
            var view = doc.ActiveView;
            // The collector is limited to the active view's id, so only DirectShapes visible there
            // are returned.
            return new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(DirectShape)).Cast<DirectShape>().ToList();
        }

        public static HostConstruct ReadHostConstruct(Document doc, Element el)
        {
            // Any category other than Walls, for example a foundation slab or a roof, is handled
            // as a slab.
            HostKind kind =
                (el.Category.Id.ValueToLong() == (long)BuiltInCategory.OST_Walls)
                ? HostKind.Wall : HostKind.Slab;

            double thkRVT = 0;

            if (kind == HostKind.Slab)
            {
                double thFt = 0;

                if (el is Floor f)
                {
                    var cs = f.FloorType?.GetCompoundStructure();
                    if (cs != null)
                    {
                        // The compound structure width is the sum of the layer widths, so it is
                        // preferred over the instance parameter when present.
                        thFt = cs.GetWidth();
                    }
                    else
                    {
                        var pThick = el.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                        if (pThick != null && pThick.StorageType == StorageType.Double)
                            thFt = pThick.AsDouble();
                        else
                            thFt = TryGetThicknessFromGeometry(el);
                    }
                }
                else
                {
                    var pThick = el.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                    if (pThick != null && pThick.StorageType == StorageType.Double)
                        thFt = pThick.AsDouble();
                    else
                        thFt = TryGetThicknessFromGeometry(el);
                }

                // Thickness is stored in millimetres, e.g. 0.8202 ft becomes about 250 mm.
                thkRVT = UnitUtils.ConvertFromInternalUnits(thFt, UnitTypeId.Millimeters);
            }
            else if (kind == HostKind.Wall)
            {
                double thFt = 0;

                if (el is Wall w)
                {
                    thFt = w.Width;
                }
                else
                {
                    var pWidth = el.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM);
                    if (pWidth != null && pWidth.StorageType == StorageType.Double)
                        thFt = pWidth.AsDouble();
                }

                thkRVT = UnitUtils.ConvertFromInternalUnits(thFt, UnitTypeId.Millimeters);
            }

            var listOfOuters = new List<CurveLoop>();

            // Geometry is taken as it appears in the active view, so a view that hides the element
            // yields no geometry and a null result.
            var opt = new Options
            {
                ComputeReferences = true,
                View = doc.ActiveView
            };
            var ge = el.get_Geometry(opt);
            if (ge == null) return null;
            Plane chosenPlane = null;

            foreach (GeometryObject gobj in ge)
            {
                if (gobj is Solid s && s.Faces.Size > 0)
                {
                    PlanarFace largest = null;

                    if (kind == HostKind.Slab)
                    {
                        // For floors the outline is taken from the highest upward-facing planar
                        // face, taken to be the top surface.
                        largest = s.Faces.OfType<PlanarFace>()
                                      .Where(f => f.FaceNormal.Z > 1e-6)
                                      .OrderByDescending(f => f.Origin.Z)
                                      .FirstOrDefault();
                    }
                    else
                    {
                        // For walls the largest vertical planar face is chosen, so a narrow end
                        // face never stands for the wall.
                        largest = s.Faces.OfType<PlanarFace>()
                                      .OrderByDescending(f => Math.Abs(f.FaceNormal.Z) < 1e-6 ? 1 : 0)
                                      .ThenByDescending(f => f.Area)
                                      .FirstOrDefault();
                    }

                    if (largest != null)
                    {
                        // The plane is built at an origin on the chosen face and carries that
                        // face's normal, so for slabs it lies on the top surface.
                        chosenPlane = Plane.CreateByNormalAndOrigin(largest.FaceNormal, largest.Origin);

                        foreach (EdgeArray eaArr in largest.EdgeLoops)
                        {
                            var cLoop = new CurveLoop();
                            foreach (Edge edg in eaArr)
                                cLoop.Append(edg.AsCurveFollowingFace(largest));
                            listOfOuters.Add(cLoop);
                        }
                        // Only the first solid that yields a face is used; later solids are
                        // ignored.
                        break;
                    }
                }
            }

            // A null result means no planar face was found, and callers must handle it.
            if (listOfOuters.Count == 0)
                return null;

            return new HostConstruct
            {
                Id = el.Id,
                Kind = kind,
                ThicknessMm = thkRVT,
                OuterWithHoles = listOfOuters,
                Plane = chosenPlane
            };
        }
    }
}
