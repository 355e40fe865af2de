/*
 * Drives the main configuration window over the App's shared ApplicationState. On load, if a token
 * is present, it fetches token info and then the available configuration entries. Progress is
 * reported through LoadingStatus and failures through StartupErrorMessage. Button handlers run
 * longer work through Process, whose CurrentlyProcessing flag blocks closing the window while that
 * work runs. Saving writes the configuration on the thread pool and then restarts the Windows
 * service through App.ServiceController. A restart failure shows its own message and is rethrown,
 * so awaiting callers see it too.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using RENNETOR.Common;
using RENNETOR.Common.Configuration;
using RENNETOR.Common.RetailApi;
using BuildInfo = RENNETOR.Common.BuildInfo;

namespace RENNETOR.Config
{
  public partial class MainWindow
  {
    private App App => Application.Current as App;

    public ApplicationState ApplicationState => App.ApplicationState;

    public string AppVersion => BuildInfo.Version;

    /// <summary>
    /// True only while a task awaited by Process is running; HandleClosing refuses to close while
    /// it is set.
    /// </summary>
    private bool CurrentlyProcessing { get; set; }

    public MainWindow()
    {
      InitializeComponent();

      CurrentlyProcessing = false;
    }

    private async void HandleLoaded(object sender, RoutedEventArgs e)
    {
      // Without a token nothing is fetched and no startup message is changed.
      if (ApplicationState.ApiToken == null)
      {
        return;
      }

      // Cleared first so a message from an earlier attempt does not outlive a successful load.
      ApplicationState.StartupErrorMessage = null;

      try
      {
        ApplicationState.LoadingStatus = "Token-informatie ophalen...";
        await ApplicationState.FetchTokenInfo(CancellationToken.None);
      }
      catch (Exception exception)
      {
        App.Logger.LogError(exception, "Failed to fetch token info: {Message}", exception.Message);

        // A 400 or 401 response anywhere in the exception chain drops the token, so the user has
        // to log in again. Any other failure keeps the token and shows a connection message with
        // the details.
        if (exception.IsAuthFailure())
        {
          ApplicationState.ApiToken = null;
          ApplicationState.StartupErrorMessage =
            "Uw Elreza-sessie is verlopen. Log opnieuw in om door te gaan.";
          return;
        }

        ApplicationState.StartupErrorMessage =
          "Kan geen verbinding maken met Elreza. Controleer de netwerkverbinding en probeer later opnieuw.\n" +
          $"Details: {exception.Message}";
        // Returning here skips the configuration-entry fetch; the finally block still clears
        // LoadingStatus.
        return;
      }
      finally
      {
        ApplicationState.LoadingStatus = null;
      }

      try
      {
        ApplicationState.LoadingStatus = "Beschikbare configuraties ophalen...";
        await ApplicationState.FetchAvailableConfigEntries();
      }
      catch (Exception exception)
      {
        App.Logger.LogError(exception, "Failed to fetch available config entries: {Message}", exception.Message);
        // A failure here leaves the token info that was already fetched in place.
        ApplicationState.StartupErrorMessage =
          $"Beschikbare configuraties konden niet worden opgehaald: {exception.Message}";
      }
      finally
      {
        ApplicationState.LoadingStatus = null;
      }
    }

    /// <summary>
    /// While processing, closing is refused without any prompt. Otherwise the user is asked only
    /// when there are unsaved changes, and any answer other than Yes keeps the window open.
    /// </summary>
    private void HandleClosing(object? sender, CancelEventArgs e)
    {
      if (CurrentlyProcessing)
      {
        e.Cancel = true;
        return;
      }

      if (!ApplicationState.UnsavedChanges)
      {
        return;
      }

      var dialog = MessageBox.Show(
        "U hebt niet-opgeslagen wijzigingen. Weet u zeker dat u de configurator wilt sluiten?",
        "Niet-opgeslagen wijzigingen",
        MessageBoxButton.YesNo
      );
      if (dialog != MessageBoxResult.Yes)
      {
        e.Cancel = true;
      }
    }

    /// <summary>
    /// The task is already running when it is passed in. The flag is reset in finally, so an
    /// exception still reaches the caller with the flag cleared.
    /// </summary>
    private async Task Process(Task processTask)
    {
      CurrentlyProcessing = true;

      try
      {
        await processTask;
      }
      finally
      {
        CurrentlyProcessing = false;
      }
    }

    private async void HandleLoginButtonClick(object sender, RoutedEventArgs e)
    {
      ApplicationState.StartupErrorMessage = null;

      var window = new ElrezaLoginWindow();
      window.ShowDialog();

      // Only a successful login is saved. The service is restarted if it was running, but a
      // stopped service is not started here.
      if (window.DialogResult == true)
      {
        // Awaited, so a failure of the save is shown here; one of the restart is also shown by
        // RestartServiceSync.
        try
        {
          await Process(SaveConfiguration());
        }
        catch (Exception exception)
        {
          MessageBox.Show(
            $"Er is een fout opgetreden bij het opslaan: {exception.Message}",
            "Fout bij opslaan",
            MessageBoxButton.OK,
            MessageBoxImage.Error
          );
        }
      }
    }

    /// <summary>
    /// With false and a stopped service, RestartServiceSync returns without starting it; with true
    /// the stopped service is started.
    /// </summary>
    private async Task SaveConfiguration(bool startServiceIfNotRunning = false)
    {
      // Task.Run keeps the configuration write off the UI thread, and it finishes before the
      // restart begins.
      await Task.Run(ApplicationState.SaveConfiguration);
      await RestartServiceAsync(startServiceIfNotRunning);
    }

    private async void HandleSaveButtonClick(object sender, RoutedEventArgs e)
    {
      // Awaited, so this catch sees a failure of the save or of the restart.
      try
      {
        await Process(SaveConfiguration(true));
      }
      catch (Exception exception)
      {
        MessageBox.Show(
          $"Er is een fout opgetreden bij het opslaan: {exception.Message}",
          "Fout bij opslaan",
          MessageBoxButton.OK,
          MessageBoxImage.Error
        );
        return;
      }
    }

    private async void HandleRefreshButtonClick(object sender, RoutedEventArgs e)
    {
      try
      {
        await ApplicationState.FetchAvailableConfigEntries();
      }
      catch (Exception exception)
      {
        MessageBox.Show(
          $"Er is een fout opgetreden bij het ophalen van configuraties: {exception.Message}",
          "Fout bij ophalen configuraties",
          MessageBoxButton.OK,
          MessageBoxImage.Error
        );
      }
    }

    private void HandleRestartServiceButtonClick(object sender, RoutedEventArgs e)
    {
      // The returned task is discarded; RestartServiceSync shows its own message box for failures.
      _ = Process(RestartServiceAsync(true));
    }

    private Task RestartServiceAsync(bool startIfNotRunning = false)
    {
      return Task.Run(() => RestartServiceSync(startIfNotRunning));
    }

    /// <summary>
    /// If the service is running, it is stopped and waited on until it reaches Stopped, then always
    /// started again. If it is not running and the flag is false, nothing happens. If it is not
    /// running and the flag is true, it is started without a stop. Start is not waited on, so
    /// ServiceStatus is left at StartPending.
    /// </summary>
    private void RestartServiceSync(bool startIfNotRunning = false)
    {
      try
      {
        var start = startIfNotRunning;

        if (App.ServiceController.Status == System.ServiceProcess.ServiceControllerStatus.Running)
        {
          start = true;
          ApplicationState.ServiceStatus = System.ServiceProcess.ServiceControllerStatus.StopPending;
          App.ServiceController.Stop();
          // WaitForStatus is called without a timeout and blocks this thread-pool thread until the
          // service reports Stopped.
          App.ServiceController.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
          ApplicationState.ServiceStatus = System.ServiceProcess.ServiceControllerStatus.Stopped;
        }
        else if (!startIfNotRunning)
        {
          return;
        }

        if (start)
        {
          ApplicationState.ServiceStatus = System.ServiceProcess.ServiceControllerStatus.StartPending;
          App.ServiceController.Start();
        }
      }
      catch (Exception exception)
      {
        App.Logger.LogError(exception, "Error while restarting service: {Message}", exception.Message);

        MessageBox.Show(
          $"Er is een fout opgetreden bij het herstarten van de service:\r\n{exception.Message}",
          "Fout bij herstarten service",
          MessageBoxButton.OK,
          MessageBoxImage.Error
        );
        // Rethrown after the message so that awaiting callers also see the failure.
        throw;
      }
    }

    private void OpenEventLog(object sender, RoutedEventArgs e)
    {
      var window = new EventLogWindow();
      window.Show();
    }

    private async Task PickConfiguration()
    {
      // The entry list is loaded lazily the first time the picker opens without a cached list.
      if (ApplicationState.AvailableConfigEntries == null)
      {
        await ApplicationState.FetchAvailableConfigEntries();
      }

      var pickConfigWindow = new PickConfigWindow(
        ApplicationState.AvailableConfigEntries!.Entries,
        ApplicationState.ConfigEntry
      );

      if (pickConfigWindow.ShowDialog() != true)
      {
        return;
      }

      // An option with a null ConfigEntry is the picker's "none" choice; it creates a new entry
      // with the typed name. Picking a different existing entry switches to it. Picking the
      // current entry again neither saves nor restarts.
      if (pickConfigWindow.SelectedOption.ConfigEntry == null)
      {
        await ApplicationState.AddConfigurationEntry(pickConfigWindow.ConfigName);
        await SaveConfiguration(true);
      }
      else if (ApplicationState.ConfigEntry?.Id != pickConfigWindow.SelectedOption.ConfigEntry.Id)
      {
        ApplicationState.ConfigEntry = pickConfigWindow.SelectedOption.ConfigEntry;
        await SaveConfiguration(true);
      }
    }

    private async void HandlePickConfiguration(object sender, RoutedEventArgs e)
    {
      try
      {
        await Process(PickConfiguration());
      }
      catch (Exception exception)
      {
        MessageBox.Show(
          $"Er is een fout opgetreden bij het kiezen van de configuratie: {exception.Message}",
          "Fout bij kiezen configuratie",
          MessageBoxButton.OK,
          MessageBoxImage.Error
        );
      }
    }

    private async Task EditBaseUri()
    {
      var window = new EditBaseUriWindow(ApplicationState.BaseUri);
      // A cancelled or closed dialog leaves BaseUri unchanged.
      if (!window.ShowDialog().GetValueOrDefault())
      {
        return;
      }

      try
      {
        // BaseUri is assigned before saving, so after a failed save the new value stays in
        // ApplicationState. The catch below handles that failure, so Process sees no exception
        // from this path.
        ApplicationState.BaseUri = window.BaseUri;
        await SaveConfiguration();
      }
      catch (Exception exception)
      {
        App.Logger.LogError(exception, "Error while changing API base URL: {Message}", exception.Message);

        MessageBox.Show(
          $"Er is een fout opgetreden bij het wijzigen van de API-URL:\r\n{exception.Message}",
          "Fout bij wijzigen API-URL",
          MessageBoxButton.OK,
          MessageBoxImage.Error
        );
      }
    }

    private void HandleEditBaseUri(object sender, RoutedEventArgs e)
    {
      // Not awaited; EditBaseUri reports its own errors.
      _ = Process(EditBaseUri());
    }
  }
}
