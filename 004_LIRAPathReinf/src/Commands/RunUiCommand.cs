/*
 * Revit command that opens the plugin's main window only after the QuaviBex runtime grants access
 * to the "rebarpaths" feature; on refusal it returns Failed and puts the error text both into
 * Revit's message and into a dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;
using LIRA_PathReinf.UI;

namespace LIRA_PathReinf.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class RunUiCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cdata, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            var asm = typeof(RunUiCommand).Assembly;
            if (!QuaviBexRuntime.TryRequirePluginAccess(asm, "rebarpaths", out var runtime, out var accessError))
            {
                message = accessError;
                TaskDialog.Show("Дополнительное армирование", accessError);
                return Result.Failed;
            }

            var win = new MainWindow(cdata.Application);
            win.Show();
            return Result.Succeeded;
        }
    }
}
