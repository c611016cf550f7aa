using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QuaviBex.Geometry
{
    /// <summary>
    /// Lines that run the same way in the view. Dir3D lies in the view plane across them: the direction a
    /// dimension line measuring them runs.
    /// </summary>
    public class DirectionGroup
    {
        public IList<LineItem> Items { get; } = new List<LineItem>();
        public XYZ Dir3D { get; set; }
    }
}
