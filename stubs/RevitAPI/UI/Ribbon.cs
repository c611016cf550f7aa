// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
// The session's ribbon and dockable panes: what the add-ins register is recorded, and a second registration of
// the same tab or pane throws, as in Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    /// <summary>What an add-in's OnStartup gets: the ribbon and the dockable panes of the Revit session.</summary>
    public class UIControlledApplication
    {
        private static readonly Dictionary<string, List<RibbonPanel>> Tabs = new Dictionary<string, List<RibbonPanel>>();
        internal static readonly Dictionary<Guid, DockablePane> Panes = new Dictionary<Guid, DockablePane>();

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.ContainsKey(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A tab named " + tabName + " already exists.");
            Tabs[tabName] = new List<RibbonPanel>();
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            Tabs.TryGetValue(tabName, out var panels) ? panels.ToList()
                : throw new Autodesk.Revit.Exceptions.ArgumentException("There is no tab named " + tabName + ".");

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            GetRibbonPanels(tabName);
            Tabs[tabName].Add(panel);
            return panel;
        }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (Panes.ContainsKey(id.Guid))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A dockable pane with this id is already registered.");
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            // Only VisibleByDefault is kept. The title, FrameworkElement and InitialState are
            // ignored, whereas Revit shows that element in a pane with that title, docked as
            // InitialState says.
            Panes[id.Guid] = new DockablePane(data.VisibleByDefault);
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = itemData.CreateItem();
            _items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { }
        internal abstract RibbonItem CreateItem();
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { }
    }

    public class PushButtonData : ButtonData
    {
        /// <summary>
        /// Name, text, assembly path and class name are all dropped here, so the button runs
        /// nothing when pushed; in Revit the assembly path and class name pick the IExternalCommand
        /// that a click on the button runs.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { }

        internal override RibbonItem CreateItem() => new PushButton();
    }

    public class RibbonItem
    {
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton() { }
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid value) { Guid = value; }
        public Guid Guid { get; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public bool VisibleByDefault { get; set; } = true;
        public DockablePaneState InitialState { get; set; }
    }

    public enum DockPosition { Floating = 0, Left = 1, Right = 2, Top = 3, Bottom = 4, Tabbed = 5 }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
    }

    public class DockablePane
    {
        private bool _shown;
        internal DockablePane(bool shown) { _shown = shown; }
        public bool IsShown() => _shown;
        public void Show() => _shown = true;
        public void Hide() => _shown = false;
    }

    public partial class UIApplication
    {
        /// <summary>A registered pane; an id that no add-in registered throws ArgumentException.</summary>
        public DockablePane GetDockablePane(DockablePaneId id) =>
            UIControlledApplication.Panes.TryGetValue(id.Guid, out var pane) ? pane
                : throw new Autodesk.Revit.Exceptions.ArgumentException("The dockable pane is not registered.");
    }
}
