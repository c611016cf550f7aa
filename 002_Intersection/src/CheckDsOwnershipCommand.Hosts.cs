using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Intersection
{
    public partial class CheckDsOwnershipCommand
    {
        /// <summary>
        /// Конструкции, видимые на виде: категории, которые оценивает GetCategoryWeight
        /// (стены, перекрытия, колонны, балки, фундаменты), без типов и без DirectShape.
        /// </summary>
        internal static List<Element> GetHostElementsVisibleInView(Document doc, View view)
        {
            var hostCategories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_StructuralFoundation
            };

            // The view-scoped collector leaves out what is hidden in the view, as for the DS.
            var collector = new FilteredElementCollector(doc, view.Id);
            return collector
                .WherePasses(new ElementMulticategoryFilter(hostCategories))
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(e => !(e is DirectShape))
                .ToList();
        }
    }
}
