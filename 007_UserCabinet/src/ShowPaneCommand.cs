/*
 * Runs when the ribbon button is pressed. It repeats the plugin access check at click time; a
 * refusal is shown in a dialog and returns Cancelled. Otherwise it opens or focuses the cabinet
 * window, and any exception becomes a dialog and a Failed result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;
using QuaviBex.RevitCommon;

namespace UserCabinet
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, which only shows a window.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ShowPaneCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The runtime context returned by the check is discarded; only the pass or fail result
            // and the error text are used.
            if (!QuaviBexRuntime.TryRequirePluginAccess(
                    typeof(ShowPaneCommand).Assembly,
                    "user-cabinet",
                    out _,
                    out var error))
            {
                // Setting message hands the error text back to Revit along with the result.
                message = error;
                TaskDialog.Show(
                    PluginVersionInfo.FormatWindowTitle("Личный кабинет", typeof(ShowPaneCommand).Assembly),
                    error);
                return Result.Cancelled;
            }

            try
            {
                UserCabinetWindowManager.ShowOrActivate(data.Application);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                TaskDialog.Show(
                    PluginVersionInfo.FormatWindowTitle("Личный кабинет", typeof(ShowPaneCommand).Assembly),
                    "Не удалось открыть окно личного кабинета.\n\n" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
