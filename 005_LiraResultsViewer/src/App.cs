using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;

namespace LiraResultsViewer
{
    /// <summary>
    /// Started by the QuaviBex loader: adds the ribbon button and registers the «Просмотр результатов» pane.
    /// </summary>
    public class App
    {
        /// <summary>
        /// Fixed, so ShowPaneCommand finds the pane that OnStartup registered.
        /// </summary>
        public static readonly DockablePaneId PaneId = new DockablePaneId(new Guid("6a1f3c52-8e47-4d0b-9b2e-5c7d1e0a4f93"));

        public string PluginId => "results";
        public string DisplayName => "Results Viewer";

        public Result OnStartup(UIControlledApplication app, IPluginRuntimeContext context)
        {
            // Startup is refused unless the host grants access to this plugin id, so neither the
            // button nor the pane appears for a plugin the host has not enabled.
            if (context == null || context.Host == null || !context.Host.HasPluginAccess(PluginId))
            {
                return Result.Failed;
            }

            // The "QuaviBex" tab may already have been created by another plugin.
            try { app.CreateRibbonTab("QuaviBex"); } catch { }

            var existing = app.GetRibbonPanels("QuaviBex").FirstOrDefault(p => p.Name == "Результаты");
            var panel = existing ?? app.CreateRibbonPanel("QuaviBex", "Результаты");

            if (panel.AddItem(new PushButtonData(
                "ShowResultsPane",
                "Просмотр\nрезультатов",
                Assembly.GetExecutingAssembly().Location,
                typeof(ShowPaneCommand).FullName)) is PushButton btn)
            {
                btn.ToolTip = "Открывает и закрывает панель просмотра результатов LIRA.";
            }

            app.RegisterDockablePane(PaneId, "Просмотр результатов", new ResultsViewPane());
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app, IPluginRuntimeContext context)
        {
            return Result.Succeeded;
        }
    }
}
