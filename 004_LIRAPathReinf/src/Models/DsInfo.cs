/*
 * One record per DirectShape: the shape itself, its footprint, vertices and bounding box, six full
 * area values (AS1 to AS4, ASW1, ASW2) and the host construction it gets assigned to.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using QuaviBex.RevitCommon;

namespace LIRA_PathReinf.Models
{
    public class DsInfo
    {
        public DirectShape DS { get; set; }
        /// <summary>
        /// Returns InvalidElementId when DS is null, so callers can read Id without a null check.
        /// </summary>
        public ElementId Id => DS?.Id ?? ElementId.InvalidElementId;

        public CurveLoop Footprint { get; set; }
        public List<XYZ> Vertices { get; set; } = new List<XYZ>();
        public BoundingBoxXYZ Bbox { get; set; }

        public double AS1_Full { get; set; }
        public double AS2_Full { get; set; }
        public double AS3_Full { get; set; }
        public double AS4_Full { get; set; }
        public double ASW1_Full { get; set; }
        public double ASW2_Full { get; set; }

        public HostConstruct Host { get; set; }
    }
}
