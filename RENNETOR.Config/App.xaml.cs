/*
 * Builds the app-wide logger and ApplicationState at startup, then polls a Windows service once
 * per second and copies its status into ApplicationState.ServiceStatus. The DispatcherTimer ticks
 * on the UI dispatcher, so the status update and the change notifications it raises run on the UI
 * thread. Windows such as EventLogWindow reach the logger by casting Application.Current to App.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using RENNETOR.Common.Configuration;

namespace RENNETOR.Config
{
    public partial class App : Application
    {
        private DispatcherTimer _serviceStatusTimer;
        public ILogger<App> Logger { get; }
        public ApplicationState ApplicationState {  get; }
        public System.ServiceProcess.ServiceController ServiceController { get; }

        public App()
        {
            // The factory is not disposed: Logger, which it serves, is used for the app's lifetime.
            var factory = LoggerFactory.Create(builder =>
            {
                builder
                    .AddFilter("Microsoft", LogLevel.Warning)
                    .AddFilter("System", LogLevel.Warning)
                    .AddFilter("LoggingConsoleApp.Program", LogLevel.Debug)
                    .AddConsole();
            });
            Logger = factory.CreateLogger<App>();
            Logger.LogInformation("Logging initialized");
            // Runs after Logger is assigned because InitApplicationState passes Logger both to the
            // disk load and to ApplicationState.
            ApplicationState = InitApplicationState();

            ServiceController = new System.ServiceProcess.ServiceController("Elreza Hardware Connector");
            // Seeds the status before the first tick, so bindings have a value at once instead of
            // after one second.
            ApplicationState.ServiceStatus = ServiceController.Status;
            _serviceStatusTimer = new DispatcherTimer();
            _serviceStatusTimer.Tick += ServiceStatusTimerTick;
            _serviceStatusTimer.Interval = TimeSpan.FromSeconds(1);
            _serviceStatusTimer.Start();
        }

        private ApplicationState InitApplicationState()
        {
            var state = ConnectorState.LoadFromDisk(Logger);
            return new ApplicationState(state, Logger);
        }

        private void ServiceStatusTimerTick(object? sender, EventArgs e)
        {
            // ServiceController caches Status until Refresh is called; without this call every
            // tick would read the same value.
            ServiceController.Refresh();
            // The setter ignores an unchanged status, so a tick raises notifications only when the
            // service state moves.
            ApplicationState.ServiceStatus = ServiceController.Status;
        }
    }
}
