// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6, ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11, SystemBrowser = 12, EngineeringPlan = 115, AreaPlan = 116, Section = 117, Detail = 118 }

    public enum ViewFamily { Invalid = 0, ThreeDimensional = 102, FloorPlan = 109, Section = 113, Elevation = 114, Detail = 115 }

    public enum ViewDuplicateOption { Duplicate = 0, WithDetailing = 1, AsDependent = 2 }

    /// <summary>
    /// A view: its kind, frame (crop box), template and the elements hidden in it. Names are unique among views
    /// of one kind, as in Revit.
    /// </summary>
    public partial class View : Element
    {
        internal readonly HashSet<ElementId> HiddenIds = new HashSet<ElementId>();
        private ElementId _templateId = ElementId.InvalidElementId;

        public View(Document document, string name, ViewType viewType = ViewType.FloorPlan)
            : this(document, name, viewType, BuiltInCategory.OST_Views) { }

        protected View(Document document, string name, ViewType viewType, BuiltInCategory category)
            : base(document, category, name)
        {
            ViewType = viewType;
        }

        public ViewType ViewType { get; }
        public bool IsTemplate { get; set; }
        public virtual bool CanBePrinted => !IsTemplate && ViewType != ViewType.ProjectBrowser && ViewType != ViewType.SystemBrowser;
        internal int Scale { get; set; } = 50;
        /// <summary>
        /// Always Fine and read-only here, while Revit's View.DetailLevel can also be set.
        /// </summary>
        public ViewDetailLevel DetailLevel { get; } = ViewDetailLevel.Fine;
        /// <summary>
        /// Setting the crop box and CropBoxActive is internal to this stub; Revit lets add-ins set
        /// both.
        /// </summary>
        public BoundingBoxXYZ CropBox { get; internal set; } = new BoundingBoxXYZ();
        public bool CropBoxActive { get; internal set; }
        public XYZ ViewDirection => CropBox.Transform.BasisZ;
        public XYZ RightDirection => CropBox.Transform.BasisX;
        public XYZ UpDirection => CropBox.Transform.BasisY;

        public override string Name
        {
            get => base.Name;
            set
            {
                if (new FilteredElementCollector(Document).OfClass(typeof(View)).Cast<View>()
                        .Any(v => v != this && v.ViewType == ViewType && string.Equals(v.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Name must be unique among views of this type.");
                base.Name = value;
            }
        }

        public ElementId ViewTemplateId
        {
            get => _templateId;
            set
            {
                if (value != ElementId.InvalidElementId && !IsValidViewTemplate(value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a valid template for this view.");
                Document.Change(() => _templateId, v => _templateId = v, value);
            }
        }

        /// <summary>A template of the same kind of view.</summary>
        public bool IsValidViewTemplate(ElementId templateId) =>
            Document.GetElement(templateId) is View t && t.IsTemplate && t.ViewType == ViewType && t != this;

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

        /// <summary>A copy named "&lt;name&gt; Копия N", the first free N.</summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            // The duplicate option is ignored, so every copy is a plain duplicate; Revit makes a
            // dependent view for AsDependent and also copies detailing for WithDetailing.
            Document.EnsureModifiable();
            var copy = CreateCopy();
            for (int n = 1; ; n++)
            {
                string candidate = base.Name + " Копия " + n;
                if (!new FilteredElementCollector(Document).OfClass(typeof(View)).Cast<View>().Any(v => v.ViewType == ViewType && v.Name == candidate))
                {
                    copy.Name = candidate;
                    return copy.Id;
                }
            }
        }

        protected virtual View CreateCopy() => new View(Document, string.Empty, ViewType) { CropBox = CropBox, Scale = Scale };
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(Document document, ViewFamily viewFamily, string name) : base(document, BuiltInCategory.INVALID, name)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }
    }

    /// <summary>A section: its crop box is the box it was made with (view direction = the box's BasisZ).</summary>
    public class ViewSection : View
    {
        private ViewSection(Document document, string name) : base(document, name, ViewType.Section) { }

        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            document.EnsureModifiable();
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.Section)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a section view type.");
            int n = new FilteredElementCollector(document).OfClass(typeof(ViewSection)).GetElementCount() + 1;
            return new ViewSection(document, "Разрез " + n) { CropBox = sectionBox, CropBoxActive = true };
        }
    }

    /// <summary>A sheet. The stand-in's sheets are A3 landscape: Outline is 420 × 297 mm from the origin.</summary>
    public class ViewSheet : View
    {
        private string _number;

        private ViewSheet(Document document, ElementId titleBlockTypeId) : base(document, "Без имени", ViewType.DrawingSheet, BuiltInCategory.OST_Sheets)
        {
            _number = "Лист-" + Id.Value;
        }

        public BoundingBoxUV Outline => new BoundingBoxUV(0, 0, 420 / 304.8, 297 / 304.8);

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            document.EnsureModifiable();
            // An InvalidElementId title block throws here, whereas Revit accepts it and makes a
            // sheet with no title block; a valid type is not placed on the sheet as Revit would.
            if (!(document.GetElement(titleBlockTypeId) is FamilySymbol))
                throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
            return new ViewSheet(document, titleBlockTypeId);
        }

        public string SheetNumber
        {
            get => _number;
            set
            {
                if (new FilteredElementCollector(Document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                        .Any(s => s != this && string.Equals(s.SheetNumber, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number is already in use.");
                Document.Change(() => _number, v => _number = v, value);
            }
        }
    }

    public class BoundingBoxUV
    {
        internal BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; }
        public UV Max { get; }
    }

    public class Outline
    {
        internal Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }
    }

    /// <summary>A view placed on a sheet; its box is the view's crop box at the view's scale, centred on the box centre.</summary>
    public class Viewport : Element
    {
        private XYZ _center;

        private Viewport(Document document, ElementId sheetId, ElementId viewId, XYZ point) : base(document, BuiltInCategory.INVALID)
        {
            SheetId = sheetId;
            ViewId = viewId;
            _center = point;
            OwnerViewId = sheetId;
        }

        public ElementId SheetId { get; }
        internal ElementId ViewId { get; }

        /// <summary>A view that is not a sheet, schedule or template, and on no sheet yet.</summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View v
            && !(v is ViewSheet) && !(v is ViewSchedule) && v.CanBePrinted
            && !new FilteredElementCollector(document).OfClass(typeof(Viewport)).Cast<Viewport>().Any(p => p.ViewId == viewId);

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            document.EnsureModifiable();
            // The check refuses any view already on a sheet, legends included, whereas Revit lets
            // a legend be placed on many sheets.
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            return new Viewport(document, viewSheetId, viewId, point);
        }

        public void SetBoxCenter(XYZ newCenterPoint) => Document.Change(() => _center, v => _center = v, newCenterPoint);

        public Outline GetBoxOutline()
        {
            var view = (View)Document.GetElement(ViewId);
            var box = view.CropBox;
            var half = new XYZ((box.Max.X - box.Min.X) / 2 / view.Scale, (box.Max.Y - box.Min.Y) / 2 / view.Scale, 0);
            return new Outline(_center - half, _center + half);
        }
    }
}
