/*
 * Code-behind for the cabinet view. The constructor binds a view model built from stored state.
 * The browser activation button drives BrowserActivationClient, routes its progress text into the
 * view model, and rebuilds the view model from the result when activation succeeds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QuaviBex.Abstractions;

namespace UserCabinet
{
    public partial class UserCabinetControl : UserControl
    {
        private UserCabinetViewModel _viewModel;
        private readonly BrowserActivationClient _activationClient = new BrowserActivationClient();

        public UserCabinetControl()
        {
            InitializeComponent();
            _viewModel = UserCabinetViewModel.Create();
            DataContext = _viewModel;
        }

        /// <summary>
        /// Disabling the clicked button stops a second activation from starting while one waits on
        /// the browser, and finally re-enables it after success or failure. As an async void
        /// handler, it catches all exceptions itself.
        /// </summary>
        private async void ActivateThroughBrowser_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                button.IsEnabled = false;
            }

            try
            {
                if (!QuaviBexRuntime.TryGetContext(typeof(UserCabinetControl).Assembly, out var runtimeContext) ||
                    runtimeContext == null)
                {
                    throw new InvalidOperationException("Плагин запущен без runtime-контекста QuaviBex Loader.");
                }

                // Dispatcher.Invoke runs each status update on the UI thread, whichever thread the
                // client reports from. With CancellationToken.None, activation ends only on
                // success, an error or the polling timeout.
                var result = await _activationClient.ActivateAsync(
                    runtimeContext,
                    status => Dispatcher.Invoke(() => _viewModel.SetActivationStatus(status)),
                    System.Threading.CancellationToken.None);
                // Most view model properties never raise change notifications, so showing the
                // activated license needs a new instance and a new DataContext.
                _viewModel = UserCabinetViewModel.Create(result);
                _viewModel.SetActivationStatus("Лицензия активирована и сохранена. Для применения доступа к остальным плагинам перезапустите Revit.");
                DataContext = _viewModel;
            }
            catch (Exception ex)
            {
                // Errors are written to the current view model, which still shows the data from
                // before activation.
                _viewModel.SetActivationStatus("Не удалось активировать лицензию: " + ex.Message);
            }
            finally
            {
                if (sender is Button enabledButton)
                {
                    enabledButton.IsEnabled = true;
                }
            }
        }
    }
}
