/*
 * Registers this plugin's ribbon button when Revit starts and closes its window when Revit shuts
 * down. OnStartup first checks that the host grants access to PluginId. It then finds or creates
 * the shared tab and panel and adds a push button that Revit binds to ShowPaneCommand in this
 * assembly. The button's icons come from embedded PNG resources through GetEmbeddedPng. OnShutdown
 * hands off to UserCabinetWindowManager so an open cabinet window does not outlive the session.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;

namespace UserCabinet
{
    public class App
    {
        /// <summary>
        /// ShowPaneCommand passes the same identifier literally to its own access check, so
        /// changing it here alone makes startup and the command check different ids.
        /// </summary>
        public string PluginId => "user-cabinet";
        public string DisplayName => "User Cabinet";

        public Result OnStartup(UIControlledApplication app, IPluginRuntimeContext context)
        {
            // Without a context, a host or an access grant, the method returns before touching the
            // ribbon, so no button is added.
            if (context == null || context.Host == null || !context.Host.HasPluginAccess(PluginId))
            {
                return Result.Failed;
            }

            // CreateRibbonTab throws when the tab already exists, which happens when several
            // plugins share the "QuaviBex" tab; the exception is swallowed so whichever plugin
            // loads first creates it.
            try { app.CreateRibbonTab("QuaviBex"); } catch { }

            // Reuses the panel if another plugin has already added it to the shared tab, instead
            // of creating a second panel with the same name.
            var existing = app.GetRibbonPanels("QuaviBex").FirstOrDefault(p => p.Name == "Сервис");
            var panel = existing ?? app.CreateRibbonPanel("QuaviBex", "Сервис");

            // Revit finds the command by this assembly's path and the type's full name, so
            // renaming or moving ShowPaneCommand changes what the button runs.
            var btn = panel.AddItem(new PushButtonData(
                "ShowUserCabinet",
                "Личный\nкабинет",
                Assembly.GetExecutingAssembly().Location,
                typeof(ShowPaneCommand).FullName)) as PushButton;

            // The as-cast gives null if AddItem returns a different item type, and the button then
            // gets no tooltip and no icons.
            if (btn != null)
            {
                btn.ToolTip = "Открывает личный кабинет QuaviBex с данными лицензии, устройства и сборки.";
                btn.LongDescription = "Личный кабинет QuaviBex в отдельном окне.\n" +
                                      "Показывает сведения из signed license_ticket.json,\n" +
                                      "актуальный канал обновления и версию установленной поставки.";
                // The names must match the logical names of the embedded resources; a missing
                // resource gives a null image rather than an exception.
                btn.Image = GetEmbeddedPng("UserCabinet.Resources.Icon16.png");
                btn.LargeImage = GetEmbeddedPng("UserCabinet.Resources.Icon32.png");
            }

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app, IPluginRuntimeContext context)
        {
            UserCabinetWindowManager.CloseIfOpen();
            return Result.Succeeded;
        }

        private static ImageSource GetEmbeddedPng(string resourceName)
        {
            // BitmapCacheOption.OnLoad decodes the pixels at once, which is why the returned frame
            // stays usable after the using block disposes the stream.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                var decoder = new PngBitmapDecoder(
                    stream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);

                return decoder.Frames[0];
            }
        }
    }
}
