/*
 * Holds the X and Y axis vectors that the UI handler picks and stores.
 */
using Autodesk.Revit.DB;

namespace LIRA_PathReinf.Models
{
    public class AxisPair
    {
        public XYZ X { get; set; }
        public XYZ Y { get; set; }
        public override string ToString() => $"X={X}; Y={Y}";
    }
}
