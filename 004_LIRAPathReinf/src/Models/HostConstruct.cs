/*
 * Describes one picked slab or wall: its element id, kind, thickness in millimetres, outer loops
 * with holes in its own plane, its bounding box and that plane.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System.Collections.Generic;

namespace LIRA_PathReinf.Models
{
    public class HostConstruct
    {
        public ElementId Id { get; set; }
        public HostKind Kind { get; set; }
        public double ThicknessMm { get; set; }
        public IList<CurveLoop> OuterWithHoles { get; set; }  // контуры в плоскости конструкции
        public BoundingBoxXYZ Bbox;
        public Plane Plane { get; set; }          // плоскость конструкции
    }
}
