/*
 * Shows up to 100 of the most recent Application event log entries from the connector's event
 * source, newest first. Reading is queued on the dispatcher at ContextIdle priority so the window
 * can render first, and the refresh button stays disabled until the read finishes. Failures are
 * shown in a message box and logged instead of thrown.
 */
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;

namespace RENNETOR.Config
{
    public partial class EventLogWindow : Window
    {

        private const string EVENT_SOURCE = "Elreza Hardware Connector";
        private const string EVENT_LOG_NAME = "Application";
        private const int NUM_ENTRIES = 100;

        public ObservableCollection<EventLogEntry> EventLogEntries { get; }
        /// <summary>
        /// Resolves the App instance on each read, which requires Application.Current to be an App.
        /// </summary>
        private static ILogger Logger => (Application.Current as App).Logger;

        public EventLogWindow()
        {
            EventLogEntries = new ObservableCollection<EventLogEntry>();

            InitializeComponent();
            InvokeRefresh();
        }

        private void Refresh()
        {
            try
            {
                Logger.LogInformation("Refreshing event log view...");
                using var eventLog = new EventLog(EVENT_LOG_NAME, ".");
                Logger.LogInformation("Event log has {Count} total entries", eventLog.Entries.Count);
                // Entries are stored oldest first, so Reverse after filtering puts the newest
                // first before Take; for example 250 matching entries yield the latest 100.
                var entries = eventLog.Entries.Cast<EventLogEntry>()
                    .Where(entry => entry.Source == EVENT_SOURCE)
                    .Reverse()
                    .Take(NUM_ENTRIES);

                // The query is lazy: Reverse reads every matching entry when the foreach starts,
                // after Clear, so a read failure leaves the list empty.
                EventLogEntries.Clear();
                foreach (var entry in entries)
                    EventLogEntries.Add(entry);
                Logger.LogInformation("Got {Count} display entries", EventLogEntries.Count);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kon de events niet ophalen: " + ex.Message,  "Fout bij uitlezen event log");
                Logger.LogError(ex, "Could not fetch event log entries: {Message}", ex.Message);
            }
        }

        private void InvokeRefresh()
        {
            RefreshButton.IsEnabled = false;
            // Forces the disabled state to be applied before Refresh is queued.
            RefreshButton.UpdateLayout();
            var operation =
                Dispatcher.BeginInvoke(Refresh, System.Windows.Threading.DispatcherPriority.ContextIdle);
            // Completed fires after Refresh returns, including when it caught an exception, since
            // Refresh handles every exception itself.
            operation.Completed +=  (_, _) => RefreshButton.IsEnabled = true;
        }

        private void HandleRefreshButtonClick(object sender, RoutedEventArgs e)
        {
            InvokeRefresh();
        }

    }
}
