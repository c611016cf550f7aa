/*
 * Colours Generic Model elements in the active view by comparing a numeric parameter with a colour
 * scale, as a Revit external-event handler. Execute reads Scale, ParamName and OverflowDbColor as
 * they are when it runs. It checks the document, view, parameter name and scale, then finds a
 * solid fill pattern. In one transaction it reads each element's value through GetDoubleParameter,
 * maps it to a colour with ResolveColorByScale and sets a solid surface override. Warnings raised
 * in that transaction are deleted by the nested preprocessor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LiraResultsViewer
{
    /// <summary>
    /// Внешнее событие "раскрасить по шкале".
    /// Цвет каждого элемента определяется по диапазону:
    ///   элемент получает цвет той строки, где значение попадает в её диапазон.
    /// </summary>
    public class ApplyColorsHandler : IExternalEventHandler
    {
        /// <summary> Строки шкалы. </summary>
        public List<ScaleRowSnapshot> Scale { get; set; } = new();

        /// <summary>Погрешность попадания в границы.</summary>
        public double Tolerance { get; set; } = 0.01;

        /// <summary>Имя параметра элемента для сравнения со шкалой.</summary>
        public string ParamName { get; set; }

        /// <summary>
        /// Цвет переопределения для элементов больше последнего диапазона.
        /// По умолчанию — чёрный для наглядности.
        /// </summary>
        public Color OverflowDbColor { get; set; } = new Color(0, 0, 0);

        /// <summary>
        /// Colours every Generic Model element in the active view (the DirectShapes that 006 writes
        /// the values on) that has a readable value. Elements without a value keep their existing
        /// override.
        /// </summary>
        public void Execute(UIApplication uiApp)
        {
            // Any exception during the run is shown as its message in a dialog rather than passed
            // on to Revit.
            try
            {
                var uidoc = uiApp.ActiveUIDocument;
                if (uidoc == null) return;

                var doc = uidoc.Document;
                var view = uidoc.ActiveView;
                if (view == null || view.IsTemplate) return;
                // An empty scale returns here, which also keeps ResolveColorByScale from indexing
                // sorted[0] on an empty list.
                if (string.IsNullOrEmpty(ParamName) || Scale == null || Scale.Count == 0) return;

                var solidFillPatternId = GetSolidFillPatternId(doc);
                // Without a solid fill pattern the override would have no fill to colour, so the
                // run stops before any transaction opens.
                if (solidFillPatternId == ElementId.InvalidElementId)
                {
                    TaskDialog.Show("Просмотр результатов", "Не найден шаблон заливки Solid Fill.");
                    return;
                }

                // A collector scoped to the view id returns only elements visible in the active
                // view, so hidden elements are not coloured.
                var elements = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_GenericModel)
                    .WhereElementIsNotElementType()
                    .ToElements();

                using (var t = new Transaction(doc, "Просмотр результатов — раскраска"))
                {
                    t.Start();
                    // The preprocessor is attached before any change is made, so warnings from the
                    // override calls are deleted before commit.
                    var fo = t.GetFailureHandlingOptions();
                    fo.SetFailuresPreprocessor(new SwallowPreprocessor());
                    t.SetFailureHandlingOptions(fo);

                    foreach (var el in elements)
                    {
                        var val = GetDoubleParameter(el, ParamName);
                        if (!val.HasValue) continue;

                        var color = ResolveColorByScale(Scale, val.Value);

                        // A fresh settings object replaces the element's whole override, so
                        // earlier line, transparency or other overrides are cleared too.
                        var ogs = new OverrideGraphicSettings();
                        ogs.SetSurfaceForegroundPatternId(solidFillPatternId);
                        ogs.SetSurfaceForegroundPatternColor(color);
                        view.SetElementOverrides(el.Id, ogs);
                    }

                    t.Commit();
                }
                // Shown after commit even if no element had a readable value.
                TaskDialog.Show("Просмотр результатов", "Раскраска выполнена.");
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Просмотр результатов — ошибка", ex.Message);
            }
        }

        public string GetName() => "Lira Results — Apply Colors";

        /// <summary>
        /// Returns the first solid fill pattern in collector order, or InvalidElementId when the
        /// document has none.
        /// </summary>
        private static ElementId GetSolidFillPatternId(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(fp => fp.GetFillPattern().IsSolidFill)?.Id
                ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Reads a named parameter as a number. Double comes back in Revit internal units as
        /// stored, and Integer is widened. A String is parsed with the invariant culture first,
        /// then with the current culture: "1.5" parses invariantly, while "1,5" succeeds only where
        /// the current culture uses a comma decimal separator. A missing parameter, no value, a
        /// blank string or any other storage type gives null.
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

        /// <summary>
        /// Определяет цвет строки шкалы для значения val.
        /// Значения <= нижней границы → первая строка;
        /// значения > последней строки → OverflowDbColor.
        /// </summary>
        private Color ResolveColorByScale(List<ScaleRowSnapshot> rows, double val)
        {
            // Sorting on every call lets the scale arrive in any order; OrderBy is stable, so rows
            // with equal bounds keep their list order.
            var sorted = rows.OrderBy(r => r.AreaSum).ToList();

            // Every value at or below the smallest bound takes the first row's colour.
            if (val <= sorted[0].AreaSum)
            {
                var c0 = sorted[0].Color;
                // The row holds a WPF colour, so only its RGB is copied into a Revit colour and
                // alpha is dropped.
                return new Color(c0.R, c0.G, c0.B);
            }

            // Each row's colour covers (previous bound; own bound]. With bounds 2, 5 and 8, a
            // value of 4 or 5 gets the row at 5, 5.1 gets the row at 8, and 9 falls through to the
            // overflow colour.
            for (int i = 0; i < sorted.Count - 1; i++)
            {
                var curr = sorted[i];
                var next = sorted[i + 1];
                if (val > curr.AreaSum && val <= next.AreaSum)
                {
                    var cn = next.Color;
                    return new Color(cn.R, cn.G, cn.B);
                }
            }

            // Reached only when the value exceeds the largest bound.
            return OverflowDbColor;
        }

        /// <summary>
        /// Удаляет предупреждения, возникающие в транзакции раскраски.
        /// </summary>
        private class SwallowPreprocessor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                // Every failure message is deleted as a warning, and the transaction continues.
                foreach (var f in a.GetFailureMessages())
                    a.DeleteWarning(f);
                return FailureProcessingResult.Continue;
            }
        }
    }
}
