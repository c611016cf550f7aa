/*
 * Gives Revit a dockable pane that holds one ResultsViewControl, hidden by default and docked on
 * the left.
 */
using Autodesk.Revit.UI;

namespace LiraResultsViewer
{
    public class ResultsViewPane : IDockablePaneProvider
    {
        private readonly ResultsViewControl _control = new ResultsViewControl();

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = _control;
            data.VisibleByDefault = false;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Left
            };
        }
    }
}
