/*
 * Runs the WPF app as a single instance. A second launch signals the first and exits. The first
 * shows a login dialog, then the main window, then forwards later activation signals to that
 * window and starts an update check. On exit the activation watch is cancelled and the coordinator
 * disposed.
 */
using System.Windows;
using System.Net.Http;
using System.Text.Json;

namespace Veltadex.SelfCheck;

public partial class App : System.Windows.Application
{
    private SingleInstanceCoordinator? _singleInstance;
    private CancellationTokenSource? _activationWatchStop;

    public App()
    {
        // Marking the exception handled keeps the app running after the message box instead of
        // ending the process.
        DispatcherUnhandledException += (_, args) =>
        {
            System.Windows.MessageBox.Show(args.Exception.Message, "Self-check tool error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            args.Handled = true;
        };
    }

    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        _singleInstance = new SingleInstanceCoordinator(SingleInstanceCoordinator.DefaultName);
        if (!_singleInstance.IsPrimary)
        {
            // The second launch only wakes the primary, so activations are handled by the window
            // that is already open.
            _singleInstance.SignalPrimary();
            Shutdown();
            return;
        }

        // Shutdown stays explicit until the main window is shown: with the default
        // (OnLastWindowClose), the login dialog closing would end the app even after a login.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        var login = new LoginWindow(new DesktopAuthClient());
        if (login.ShowDialog() != true || login.Session is null)
        {
            Shutdown();
            return;
        }

        try
        {
            var main = new MainWindow(login.Session);
            MainWindow = main;
            main.Show();
            // This switch happens only after Show, so closing the main window now ends the app.
            ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            _activationWatchStop = new CancellationTokenSource();
            // Not awaited; OnExit cancels this token to stop the watch.
            _ = _singleInstance.WatchActivationsAsync(ReceiveProtocolActivation, _activationWatchStop.Token);
            _ = UpdateService.CheckAndPromptAsync(main);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.ToString(), "Self-check tool startup failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Shutdown();
        }
        await Task.CompletedTask;
    }

    private void ReceiveProtocolActivation()
    {
        // WPF windows must be used on the UI thread, so the call is queued on the dispatcher.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            if (MainWindow is MainWindow current)
                await current.ReceiveTaskFromProtocolAsync();
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancel is wrapped so that a failure there still lets the disposals and base OnExit run.
        try { _activationWatchStop?.Cancel(); } catch { }
        _activationWatchStop?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
