/*
 * Static Revit helpers for building sheets. They find a title block type by family and type name,
 * create a sheet from it, choose free sheet numbers, make a sheet's number and name unique, and
 * place up to three views as viewports. Creating sheets, renaming them and adding viewports all
 * change the document, so in Revit these calls must run inside an open transaction. The number
 * helpers read every ViewSheet in the document on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CreateSections
{
    public static class SheetUtils
    {
        /// <summary>
        /// Находит первую подходящую основную надпись (только OST_TitleBlocks).
        /// </summary>
        public static FamilySymbol FindTitleblock(Document doc, string familyName, string typeName)
        {
            // Filters by both the title-block category and the FamilySymbol class, then matches
            // family and type names ignoring case.
            var col = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(s =>
                    string.Equals(s.FamilyName, familyName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(s.Name, typeName, StringComparison.OrdinalIgnoreCase));

            // Returns null when nothing matches; CreateSheet turns that null into an exception.
            return col.FirstOrDefault();
        }

        /// <summary>
        /// Создаёт новый лист с указанным основным надписью.
        /// </summary>
        public static ViewSheet CreateSheet(Document doc, FamilySymbol titleblock)
        {
            if (titleblock == null)
                throw new InvalidOperationException("Не найден тип основной надписи.");

            // Revit requires a family symbol to be active before an instance can be created from
            // it.
            if (!titleblock.IsActive)
                titleblock.Activate();

            var id = ViewSheet.Create(doc, titleblock.Id);
            return id;
        }

        #region Sheet number/name helpers

        /// <summary>
        /// Находит минимальное свободное число среди существующих номеров листов.
        /// reservedNumbers — (опционально) уже «зарезервированные» номера в текущей транзакции.
        /// </summary>
        public static string GetMinimalAvailableSheetNumber(
            Document doc,
            ISet<string>? reservedNumbers = null)
        {
            // Only purely integer sheet numbers count, so a number such as "A101" neither blocks
            // nor counts as a slot.
            var existing = new HashSet<int>();

            foreach (var vs in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                if (int.TryParse(vs.SheetNumber, out var n))
                    existing.Add(n);
            }

            // Lets numbers handed out earlier in the same run, but not yet assigned to sheets,
            // count as taken.
            if (reservedNumbers != null)
            {
                foreach (var s in reservedNumbers)
                {
                    if (int.TryParse(s, out var n))
                        existing.Add(n);
                }
            }

            // Finds the smallest positive integer not taken. For example, with {1, 2, 4} taken the
            // result is "3". The method does not record the number it returns, so the caller must
            // reserve it to avoid duplicates.
            int k = 1;
            while (existing.Contains(k)) k++;
            return k.ToString();
        }

        /// <summary>
        /// Делает номер и имя листа уникальными, не затирая пользовательские.
        /// baseNumber — например «1» (получим «1», затем «1-1», «1-2», …).
        /// baseName   — например «План» (получим «План», «План_1», «План_2», …). 
        /// </summary>
        public static void SetSheetNumberAndName(
            Document doc,
            ViewSheet sheet,
            string baseNumber,
            string baseName)
        {
            // уникализация номера
            string num = baseNumber;
            int tryIdx = 1;
            // Compared case-insensitively. The set includes the sheet being renamed, so if it
            // already carries baseNumber it is still given a suffix.
            var allSheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Select(vs => vs.SheetNumber)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // With "1" and "1-1" taken, baseNumber "1" yields "1-2". A blank baseNumber is never
            // used directly, so the first candidate becomes "-1".
            while (string.IsNullOrWhiteSpace(num) || allSheets.Contains(num))
            {
                num = $"{baseNumber}-{tryIdx++}";
            }

            sheet.SheetNumber = num;

            // уникализация имени ЛИСТА (Name)
            string nm = baseName;
            tryIdx = 1;
            var allNamesSheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Select(vs => vs.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Unlike the number loop, a blank name is not rejected here. "План" with "План" taken
            // becomes "План_1".
            while (allNamesSheets.Contains(nm))
                nm = $"{baseName}_{tryIdx++}";

            sheet.Name = nm;
        }

        #endregion

        #region Viewports helpers

        /// <summary>
        /// Размещает до трёх видов: LeftTop, RightTop, BottomCenter (нули лист-координат).
        /// </summary>
        public static void PlaceViews3(ViewSheet sheet, IList<View> views)
        {
            // Points on the sheet in Revit internal feet, measured from the sheet origin.
            var posA = new XYZ(-0.25, 0.25, 0);
            var posB = new XYZ(0.25, 0.25, 0);
            var posC = new XYZ(0, -0.20, 0);
            var toPlace = new List<(View v, XYZ pt)>();

            // Each index keeps its fixed slot. A view that fails CanPlace leaves its slot empty
            // instead of shifting later views, and any views past the third are ignored.
            if (views.Count > 0 && CanPlace(views[0])) toPlace.Add((views[0], posA));
            if (views.Count > 1 && CanPlace(views[1])) toPlace.Add((views[1], posB));
            if (views.Count > 2 && CanPlace(views[2])) toPlace.Add((views[2], posC));

            foreach (var (v, pt) in toPlace)
            {
                Viewport.Create(sheet.Document, sheet.Id, v.Id, pt);
            }
        }

        /// <summary>
        /// Rejects null views, templates, views that cannot be printed, and browser views.
        /// </summary>
        private static bool CanPlace(View v)
        {
            if (v == null) return false;
            if (v.IsTemplate) return false;
            if (!v.CanBePrinted) return false;
            if (v.ViewType == ViewType.ProjectBrowser || v.ViewType == ViewType.SystemBrowser) return false;
            return true;
        }

        #endregion
    }
}
