// The hosts' part, as Revit and the QuaviBex loader would do it: a stand-in Revit session with an empty document
// and its view, and each plug-in's App and commands started in it. No runtime context is registered (no loader is here),
// so each answers with its licence refusal, or reports that it needs WPF, which this machine lacks.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        private static void Main()
        {
            var doc = new Document();
            var uiApp = new UIApplication(doc);
            uiApp.ActiveUIDocument.ActiveView = new View(doc, "План 1");

            // Revit starts the add-ins' Apps first; the loader hands each its context, and none is here.
            var ribbon = new UIControlledApplication();
            Start("005 App.OnStartup", () => new LiraResultsViewer.App().OnStartup(ribbon, null));
            Start("007 App.OnStartup", () => new UserCabinet.App().OnStartup(ribbon, null));

            Run("001 Create Sections", new CreateSections.CreateSectionsCommand(), uiApp);
            Run("002 Назначить хосты DS", new Intersection.CheckDsOwnershipCommand(), uiApp);
            Run("004 Доп армирование по траектории", new LIRA_PathReinf.Commands.RunUiCommand(), uiApp);
            Run("005 Просмотр результатов", new LiraResultsViewer.ShowPaneCommand(), uiApp);
            Run("006 DirectShape из CSV", new RevitDirectShape.ShowWindowCommand(), uiApp);
            Run("007 Личный кабинет", new UserCabinet.ShowPaneCommand(), uiApp);
            Run("008 View Design", new QuaviBex.Dimensions.Command(), uiApp);
        }

        private static void Run(string name, IExternalCommand command, UIApplication uiApp)
        {
            Start(name, () =>
            {
                string message = string.Empty;
                var result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
                return result + (string.IsNullOrEmpty(message) ? string.Empty : " — " + message);
            });
        }

        private static void Start(string name, Func<object> start)
        {
            try
            {
                Console.WriteLine(name + ": " + start());
            }
            catch (System.IO.FileNotFoundException ex) when (ex.FileName != null && ex.FileName.StartsWith("Presentation"))
            {
                // A method that itself names a WPF type cannot even be compiled without the Windows desktop
                // runtime, so it stops before its licence check.
                Console.WriteLine(name + ": needs WPF, which this machine does not have (" + ex.FileName.Split(',')[0] + ")");
            }
        }
    }
}
