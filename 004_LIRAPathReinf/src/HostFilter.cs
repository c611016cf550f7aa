/*
 * Lets a Revit pick accept only floors and walls, judged by each element's category. Every
 * reference passes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using QuaviBex.RevitCommon;

namespace LIRA_PathReinf
{
    public class HostFilter : ISelectionFilter
    {
        public bool AllowElement(Element e)
        {
            var cat = e.Category;
            // Elements without a category fall back to the invalid element id, which matches
            // neither category, so they are rejected.
            var bic = (BuiltInCategory)(cat?.Id.ValueToLong() ??  (Autodesk.Revit.DB.ElementId.InvalidElementId).ValueToLong());
            return bic == BuiltInCategory.OST_Floors || bic == BuiltInCategory.OST_Walls;
        }
        public bool AllowReference(Reference r, XYZ p) => true;
    }
}
