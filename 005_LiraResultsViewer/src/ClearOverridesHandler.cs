using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LiraResultsViewer
{
    /// <summary>
    /// Внешнее событие "сброс переопределений".
    /// Применяет пустые OverrideGraphicSettings ко всем элементам категории OST_GenericModel на активном виде.
    /// </summary>
    public class ClearOverridesHandler : IExternalEventHandler
    {
        /// <summary>
        /// Resets the graphics of every Generic Model element visible in the active view, including
        /// overrides not set by this add-in.
        /// </summary>
        public void Execute(UIApplication uiApp)
        {
            try
            {
                var uidoc = uiApp.ActiveUIDocument;
                if (uidoc == null) return;

                var doc = uidoc.Document;
                var view = uidoc.ActiveView;
                if (view == null || view.IsTemplate) return;

                var elements = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_GenericModel)
                    .WhereElementIsNotElementType()
                    .ToElements();

                using (var t = new Transaction(doc, "Просмотр результатов — очистка"))
                {
                    t.Start();

                    // A single empty settings object means "no override" and is reused for every
                    // element.
                    var ogs = new OverrideGraphicSettings();
                    foreach (var el in elements)
                        view.SetElementOverrides(el.Id, ogs);

                    t.Commit();
                }

                // Shown even when the view had no such element.
                TaskDialog.Show("Просмотр результатов", "Переопределения графики сброшены.");
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Просмотр результатов — ошибка", ex.Message);
            }
        }

        public string GetName() => "Lira Results — Clear Overrides";
    }
}
