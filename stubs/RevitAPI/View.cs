// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6, ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11, SystemBrowser = 12, EngineeringPlan = 115, AreaPlan = 116, Section = 117, Detail = 118 }

    /// <summary>A view: its kind, direction and the elements hidden in it.</summary>
    public class View : Element
    {
        internal readonly HashSet<ElementId> HiddenIds = new HashSet<ElementId>();

        public View(Document document, string name, ViewType viewType = ViewType.FloorPlan)
            : base(document, BuiltInCategory.OST_Views, name)
        {
            ViewType = viewType;
        }

        public ViewType ViewType { get; }
        public bool IsTemplate { get; set; }

        public void HideElements(ICollection<ElementId> elementIdSet)
        {
            Document.EnsureModifiable();
            foreach (var id in elementIdSet)
                if (HiddenIds.Add(id)) Document.OnRollBack(() => HiddenIds.Remove(id));
        }

        public void UnhideElements(ICollection<ElementId> elementIdSet)
        {
            Document.EnsureModifiable();
            foreach (var id in elementIdSet)
                if (HiddenIds.Remove(id)) Document.OnRollBack(() => HiddenIds.Add(id));
        }
    }
}
