using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.UI;
using QuaviBex.RevitCommon;

namespace UserCabinet
{
    /// <summary>One modeless cabinet window, owned by Revit's main window.</summary>
    internal static class UserCabinetWindowManager
    {
        private static Window _window;

        /// <summary>Opens the window, or brings the open one to the front.</summary>
        public static void ShowOrActivate(UIApplication uiApp)
        {
            if (_window != null)
            {
                if (_window.WindowState == WindowState.Minimized)
                {
                    _window.WindowState = WindowState.Normal;
                }
                _window.Activate();
                return;
            }

            var window = new Window
            {
                Title = PluginVersionInfo.FormatWindowTitle("Личный кабинет", typeof(UserCabinetWindowManager).Assembly),
                Content = new UserCabinetControl(),
                Width = 520,
                Height = 640,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            new WindowInteropHelper(window).Owner = uiApp.MainWindowHandle;
            window.Closed += (s, e) => _window = null;
            _window = window;
            window.Show();
        }

        public static void CloseIfOpen()
        {
            _window?.Close();
        }
    }
}
