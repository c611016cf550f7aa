/*
 * Revit command that toggles the results dockable pane. Plugin access is checked first, and a
 * refusal is shown, returned as the message and reported as Cancelled. The UIApplication is then
 * stored on ResultsViewControl.RevitContext before the pane is touched. The pane is looked up by
 * App.PaneId; a Revit ArgumentException there leads to a dialog, and any other exception's message
 * is returned to Revit, both as Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;

namespace LiraResultsViewer
{
    [Transaction(TransactionMode.Manual)]
    public class ShowPaneCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!QuaviBexRuntime.TryRequirePluginAccess(typeof(ShowPaneCommand).Assembly, "results", out _, out var errorMessage))
            {
                message = errorMessage;
                TaskDialog.Show("Просмотр результатов", errorMessage);
                return Result.Cancelled;
            }

            // Stored on every run, even when the pane is then hidden.
            ResultsViewControl.RevitContext.UIApp = data.Application;

            try
            {
                // Each run flips the pane's state: a shown pane is hidden and a hidden one is
                // shown.
                var pane = data.Application.GetDockablePane(App.PaneId);
                if (pane.IsShown())
                    pane.Hide();
                else
                    pane.Show();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // Закрепляемая панель ещё не зарегистрирована.
                TaskDialog.Show(
                    "Просмотр результатов",
                    "Докуемая панель ещё не зарегистрирована.\n\n" +
                    "Убедитесь, что QuaviBex loader успешно загрузил плагин Results.");
                return Result.Failed;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
