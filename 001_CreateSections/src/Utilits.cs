using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;

namespace CreateSections
{
    /// <summary>
    /// Общие помощники команды: шаблоны и имена видов, рамки, листы и спецификации.
    /// </summary>
    public static class Utilits
    {
        private const double Mm = 0.0032808398950131233;

        /// <summary>
        /// Назначает шаблон вида, если он подходит виду. Никогда не бросает.
        /// </summary>
        public static void TryApplyTemplate(View view, ElementId templateId)
        {
            if (view == null || templateId == null || templateId == ElementId.InvalidElementId)
                return;

            try
            {
                if (view.IsValidViewTemplate(templateId))
                    view.ViewTemplateId = templateId;
            }
            catch
            {
                // A template that Revit refuses leaves the view as it was.
            }
        }

        /// <summary>
        /// Переименовывает вид; занятое имя получает суффикс _1, _2, …
        /// </summary>
        public static void TryRenameSafe(Document doc, View view, string name)
        {
            if (doc == null || view == null || string.IsNullOrWhiteSpace(name))
                return;

            var taken = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.Id != view.Id && v.ViewType == view.ViewType)
                .Select(v => v.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            string candidate = name;
            int idx = 1;
            while (taken.Contains(candidate))
                candidate = $"{name}_{idx++}";

            try
            {
                view.Name = candidate;
            }
            catch
            {
                // The view keeps Revit's generated name.
            }
        }

        /// <summary>
        /// Горизонтальная рамка для «планового» разреза: BasisX — ось элемента в плане,
        /// BasisZ — мировая вертикаль (вверх при lookDown, вниз иначе).
        /// </summary>
        public static Transform BuildPlanFrame(XYZ origin, XYZ axisDir, bool lookDown)
        {
            var x = new XYZ(axisDir.X, axisDir.Y, 0.0).Normalize();
            if (x.IsZeroLength())
                x = XYZ.BasisX;

            var z = lookDown ? XYZ.BasisZ : XYZ.BasisZ.Negate();

            var t = Transform.Identity;
            t.Origin = origin;
            t.BasisX = x;
            t.BasisY = z.CrossProduct(x).Normalize();
            t.BasisZ = z;
            return t;
        }

        /// <summary>
        /// Центр габарита элемента; XYZ.Zero, если габарита нет.
        /// </summary>
        public static XYZ GetElementCenter(Document doc, Element e)
        {
            var bb = e?.get_BoundingBox(null);
            if (bb == null)
                return XYZ.Zero;

            return bb.Transform.OfPoint((bb.Min + bb.Max) * 0.5);
        }

        /// <summary>
        /// Каркас (OST_StructuralFraming), даже если его StructuralType не Beam.
        /// </summary>
        public static bool IsBeamLike(FamilyInstance fi)
        {
            return fi?.Category != null && fi.Category.Id.ValueToLong() == (long)BuiltInCategory.OST_StructuralFraming;
        }

        /// <summary>
        /// Лист с видами, выровненными по верху рядами слева направо в области sheetWidthMm × sheetHeightMm
        /// с полями marginMm и зазором alignGapMm; вид, не влезающий в ряд, начинает новый ряд ниже.
        /// </summary>
        public static ViewSheet CreateSheetWithViewsAligned(
            Document doc,
            ElementId titleblockTypeId,
            IList<View> views,
            string sheetNumber,
            string sheetName,
            double sheetWidthMm,
            double sheetHeightMm,
            double marginMm,
            double alignGapMm)
        {
            var sheet = CreateNamedSheet(doc, titleblockTypeId, sheetNumber, sheetName);

            double left = marginMm * Mm;
            double right = (sheetWidthMm - marginMm) * Mm;
            double gap = alignGapMm * Mm;
            double x = left;
            double rowTop = (sheetHeightMm - marginMm) * Mm;
            double rowHeight = 0.0;

            foreach (var v in views ?? new List<View>())
            {
                if (v == null || !Viewport.CanAddViewToSheet(doc, sheet.Id, v.Id))
                    continue;

                var vp = Viewport.Create(doc, sheet.Id, v.Id, XYZ.Zero);
                var box = vp.GetBoxOutline();
                double w = box.MaximumPoint.X - box.MinimumPoint.X;
                double h = box.MaximumPoint.Y - box.MinimumPoint.Y;

                // A view that does not fit the rest of the row starts the next row; the first view of a row
                // is placed even when it is wider than the area.
                if (x > left && x + w > right)
                {
                    x = left;
                    rowTop -= rowHeight + gap;
                    rowHeight = 0.0;
                }

                vp.SetBoxCenter(new XYZ(x + w / 2, rowTop - h / 2, 0));
                x += w + gap;
                rowHeight = Math.Max(rowHeight, h);
            }

            return sheet;
        }

        /// <summary>
        /// Лист с видами в стандартной раскладке SheetUtils.PlaceViews3.
        /// </summary>
        public static ViewSheet CreateSheetWithViews(
            Document doc,
            ElementId titleblockTypeId,
            IList<View> views,
            string sheetNumber,
            string sheetName)
        {
            var sheet = CreateNamedSheet(doc, titleblockTypeId, sheetNumber, sheetName);
            SheetUtils.PlaceViews3(sheet, views ?? new List<View>());
            return sheet;
        }

        /// <summary>
        /// Записывает значения в текстовые параметры листа, которые есть и доступны для записи.
        /// </summary>
        public static void ApplySheetParameters(ViewSheet sheet, IEnumerable<SheetParameterValue> values)
        {
            if (sheet == null || values == null)
                return;

            foreach (var v in values)
                SetTextParameter(sheet, v?.Name, v?.Value);
        }

        /// <summary>
        /// Записывает значения в текстовые параметры спецификации, которые есть и доступны для записи.
        /// </summary>
        public static void ApplyScheduleParameters(ViewSchedule schedule, IEnumerable<ScheduleParameterValue> values)
        {
            if (schedule == null || values == null)
                return;

            foreach (var v in values)
                SetTextParameter(schedule, v?.Name, v?.Value);
        }

        /// <summary>
        /// Дублирует спецификацию sourceScheduleName и задаёт её существующему текстовому фильтру по полю
        /// filterFieldName значение filterValue. Null, если нет спецификации или такого фильтра.
        /// </summary>
        public static ViewSchedule DuplicateAndRetargetExistingStringFilter(
            Document doc,
            string sourceScheduleName,
            string filterFieldName,
            string filterValue)
        {
            var source = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .FirstOrDefault(s => !s.IsTemplate && string.Equals(s.Name, sourceScheduleName, StringComparison.OrdinalIgnoreCase));
            if (source == null)
                return null;

            // The filter is found on the source first, so nothing is duplicated when it is missing.
            int filterIndex = FindStringFilterIndex(source.Definition, filterFieldName);
            if (filterIndex < 0)
                return null;

            var copy = doc.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate)) as ViewSchedule;
            if (copy == null)
                return null;

            var filter = copy.Definition.GetFilter(filterIndex);
            filter.SetValue(filterValue ?? string.Empty);
            copy.Definition.SetFilter(filterIndex, filter);
            return copy;
        }

        /// <summary>
        /// Спецификации в правом верхнем углу листа, одна под другой, с полями marginMm.
        /// </summary>
        public static void PlaceSchedulesOnSheetAnchoredTopRight(Document doc, ViewSheet sheet, IList<ViewSchedule> schedules, double marginMm)
        {
            if (sheet == null)
                return;

            var outline = sheet.Outline;
            PlaceSchedulesInColumn(doc, sheet, schedules, outline.Max.U - marginMm * Mm, outline.Max.V - marginMm * Mm, marginMm * Mm, true);
        }

        /// <summary>
        /// Спецификации справа от видов листа, одна под другой, верх — по верху видов.
        /// </summary>
        public static void PlaceSchedulesOnSheet(Document doc, ViewSheet sheet, IList<ViewSchedule> schedules)
        {
            if (doc == null || sheet == null)
                return;

            double gap = 10 * Mm;
            var boxes = new FilteredElementCollector(doc)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .Where(vp => vp.SheetId == sheet.Id)
                .Select(vp => vp.GetBoxOutline())
                .ToList();
            double left = boxes.Count > 0 ? boxes.Max(b => b.MaximumPoint.X) + gap : 0.0;
            double top = boxes.Count > 0 ? boxes.Max(b => b.MaximumPoint.Y) : 0.0;
            PlaceSchedulesInColumn(doc, sheet, schedules, left, top, gap, false);
        }

        /// <summary>A section with the box, renamed as TryRenameSafe does (for ColumnViews and BeamViews).</summary>
        internal static View CreateNamedSection(Document doc, ElementId sectionTypeId, BoundingBoxXYZ box, string name)
        {
            var vs = ViewSection.CreateSection(doc, sectionTypeId, box);
            if (vs != null) TryRenameSafe(doc, vs, name);
            return vs;
        }

        private static ViewSheet CreateNamedSheet(Document doc, ElementId titleblockTypeId, string sheetNumber, string sheetName)
        {
            var sheet = SheetUtils.CreateSheet(doc, doc.GetElement(titleblockTypeId) as FamilySymbol);
            SheetUtils.SetSheetNumberAndName(doc, sheet, sheetNumber, sheetName);
            return sheet;
        }

        /// <summary>
        /// Stacks the schedules downwards from top, their left edges on x, or their right edges when alignRight.
        /// </summary>
        private static void PlaceSchedulesInColumn(Document doc, ViewSheet sheet, IList<ViewSchedule> schedules, double x, double top, double gap, bool alignRight)
        {
            if (schedules == null)
                return;

            foreach (var vs in schedules)
            {
                if (vs == null)
                    continue;

                // ScheduleSheetInstance.Point is the schedule's top-left corner; its width is known only once placed.
                var inst = ScheduleSheetInstance.Create(doc, sheet.Id, vs.Id, new XYZ(x, top, 0));
                var bb = inst.get_BoundingBox(sheet);
                if (alignRight)
                    inst.Point = new XYZ(x - (bb.Max.X - bb.Min.X), top, 0);
                top -= (bb.Max.Y - bb.Min.Y) + gap;
            }
        }

        private static int FindStringFilterIndex(ScheduleDefinition def, string fieldName)
        {
            for (int i = 0; i < def.GetFilterCount(); i++)
            {
                var filter = def.GetFilter(i);
                var field = def.GetField(filter.FieldId);
                if (filter.IsStringValue && field != null &&
                    (string.Equals(field.GetName(), fieldName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(field.ColumnHeading, fieldName, StringComparison.OrdinalIgnoreCase)))
                    return i;
            }
            return -1;
        }

        private static void SetTextParameter(Element e, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;

            var p = e.LookupParameter(name);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                p.Set(value ?? string.Empty);
        }
    }
}
