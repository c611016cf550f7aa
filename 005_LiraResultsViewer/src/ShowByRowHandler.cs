using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LiraResultsViewer
{
    /// <summary>
    /// Внешнее событие "показать по строке шкалы".
    /// Диапазон значения задаётся LowerBound/UpperBound (полуоткрытый интервал (min; max]).
    /// Элементы в диапазоне делаются видимыми на активном виде.
    /// </summary>
    public class ShowByRowHandler : IExternalEventHandler
    {
        /// <summary>Имя параметра, по которому строится диапазон.</summary>
        public string ParamName { get; set; }

        /// <summary>Нижняя граница (не включается).</summary>
        public double LowerBound { get; set; } = double.NegativeInfinity;

        /// <summary>Верхняя граница (включается).</summary>
        public double UpperBound { get; set; } = double.PositiveInfinity;

        /// <summary>
        /// Runs on Revit's API thread via an external event, so the document may be changed here;
        /// any exception is shown to the user rather than left to escape.
        /// </summary>
        public void Execute(UIApplication uiApp)
        {
            try
            {
                var uidoc = uiApp.ActiveUIDocument;
                // With no open document there is nothing to show, so it returns silently.
                if (uidoc == null) return;

                var doc = uidoc.Document;
                var view = uidoc.ActiveView;
                // Templates cannot hold per-element visibility, so they are skipped along with a
                // missing view.
                if (view == null || view.IsTemplate) return;
                if (string.IsNullOrEmpty(ParamName)) return;

                // Collects Generic Model elements from the whole document, not just the active
                // view, so elements already hidden in the view are also found.
                var elements = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_GenericModel)
                    .WhereElementIsNotElementType()
                    .ToElements();

                var toShow = new List<ElementId>();

                foreach (var el in elements)
                {
                    var val = GetDoubleParameter(el, ParamName);
                    if (!val.HasValue) continue;
                    // The range is (LowerBound; UpperBound]: a value equal to LowerBound belongs
                    // to the previous row. With the defaults, every value that parses is included.
                    if (val.Value > LowerBound && val.Value <= UpperBound)
                        toShow.Add(el.Id);
                }

                // With no match it shows a message and opens no transaction, so an empty unhide
                // never reaches the undo history.
                if (toShow.Count == 0)
                {
                    TaskDialog.Show("Просмотр результатов", "Подходящих элементов для показа не найдено.");
                    return;
                }

                using var t = new Transaction(doc, "Показать по строке шкалы");
                t.Start();
                // Only unhides the matching elements; elements outside the range keep their
                // current visibility.
                view.UnhideElements(toShow);
                t.Commit();
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Просмотр результатов — ошибка", ex.Message);
            }
        }

        public string GetName() => "Lira Results — Show by scale row";

        /// <summary>
        /// Reads the parameter as a number. Integer values are widened to double, and text is
        /// parsed invariant first, then in the current culture. Empty, unparsable or other storage
        /// types give null, and such elements are skipped.
        /// </summary>
        private static double? GetDoubleParameter(Element el, string name)
        {
            var p = el.LookupParameter(name);
            if (p == null || !p.HasValue) return null;
            switch (p.StorageType)
            {
                case StorageType.Double:
                    return p.AsDouble();
                case StorageType.Integer:
                    return p.AsInteger();
                case StorageType.String:
                    {
                        var s = p.AsString();
                        if (string.IsNullOrWhiteSpace(s)) return null;
                        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                            return d;
                        if (double.TryParse(s, out d))
                            return d;
                        return null;
                    }
                default:
                    return null;
            }
        }
    }
}
