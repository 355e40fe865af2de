/*
 * Wraps a ConnectorState as a WPF binding source. Most properties read or write through to that
 * state and raise PropertyChanged both for themselves and for every derived property that depends
 * on them, such as the visibilities and CanSave. Changing the API token clears the token info,
 * marks unsaved changes and starts a reload of the config entry list from the API client. The
 * entry list is held here, not in ConnectorState, and stays null until a fetch assigns it.
 * SaveConfiguration writes the state out and clears the unsaved flag.
 */
using RENNETOR.Common.Configuration;
using RENNETOR.Common.RetailApi;
using System.Windows;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.ServiceProcess;

namespace RENNETOR.Config
{
    public class ApplicationState : INotifyPropertyChanged
    {
        private ConnectorState _state;
        /// <summary>
        /// Null until the first fetch; AvailableConfigEntries and CanSelectConfig expose that to
        /// the view.
        /// </summary>
        private ConfigEntryList? _configEntryList;
        private bool _unsavedChanges;
        /// <summary>
        /// Null until App assigns the first status; CanRestart treats null as restartable because
        /// it only excludes the two pending states.
        /// </summary>
        private ServiceControllerStatus? _serviceStatus;
        private string? _loadingStatus;
        private string? _startupErrorMessage;
        readonly private ILogger? _logger;
        public event PropertyChangedEventHandler? PropertyChanged;
        public ConfigEntryList? AvailableConfigEntries => _configEntryList;
        /// <summary>
        /// The setter parses with new Uri, so a null, relative or malformed string throws before
        /// the state changes; unlike ApiToken it doesn't set UnsavedChanges.
        /// </summary>
        public string? BaseUri { get => _state.BaseUri.ToString(); set { _state.BaseUri = new Uri(value); OnPropertyChanged(); } }
        public bool HasBaseUriOverride => _state.HasBaseUriOverride;
        /// <summary>
        /// ConfigName and ConfigurationNoticeVisible are raised too because both derive from the
        /// selected entry; UnsavedChanges is not touched here.
        /// </summary>
        public ConfigEntry? ConfigEntry { get => _state.ConfigEntry; set { _state.ConfigEntry = value; OnPropertyChanged(); OnPropertyChanged("ConfigName"); OnPropertyChanged("ConfigurationNoticeVisible"); } }
        public ApiSetup ApiSetup => _state.ApiSetup;
        public string? ConfigName => _state.ConfigEntry?.Name ?? "Geen configuratie geselecteerd";
        public string? Company => _state.ApiTokenInfo?.Company;
        public string? UserName => _state.ApiTokenInfo?.User;
        public string? CompanyVersion => _state.ApiTokenInfo?.CodeVersion.ToString();
        /// <summary>
        /// Example: StartPending or StopPending gives false; Running, Stopped or null gives true.
        /// </summary>
        public bool CanRestart => _serviceStatus != ServiceControllerStatus.StartPending && _serviceStatus != ServiceControllerStatus.StopPending;
        /// <summary>
        /// Equal values return early so no notification fires; LoadingStatusVisibility is raised
        /// alongside because it depends on whether the text is null.
        /// </summary>
        public string? LoadingStatus { get => _loadingStatus; set { if (_loadingStatus == value) return; _loadingStatus = value; OnPropertyChanged(); OnPropertyChanged("LoadingStatusVisibility"); } }
        public Visibility LoadingStatusVisibility => _loadingStatus == null ? Visibility.Collapsed : Visibility.Visible;
        public string? StartupErrorMessage { get => _startupErrorMessage; set { if (_startupErrorMessage == value) return; _startupErrorMessage = value; OnPropertyChanged(); OnPropertyChanged("StartupErrorVisibility"); } }
        public Visibility StartupErrorVisibility => _startupErrorMessage == null ? Visibility.Collapsed : Visibility.Visible;
        public ApiToken? ApiToken 
        { 
            get => _state.ApiToken; 
            set 
            { 
                // Assigning a token equal by == to the current one does nothing, so it is not
                // marked unsaved and the list isn't refetched.
                if (value == _state.ApiToken) 
                    return; 
                _state.ApiToken = value; 
                OnPropertyChanged(); 
                UnsavedChanges = true; 
                // Goes through the ApiTokenInfo setter so Company, CompanyVersion and UserName are
                // re-raised as well.
                ApiTokenInfo = null; 
                OnPropertyChanged("HasToken");
                OnPropertyChanged("TokenInfoVisible");
                OnPropertyChanged("LoginNoticeVisible");
                OnPropertyChanged("ConfigurationNoticeVisible");
                // The returned task isn't awaited, so the setter returns while the list loads and
                // AvailableConfigEntries updates when it completes.
                FetchAvailableConfigEntries();
            } 
        }
        public ApiTokenInfo? ApiTokenInfo { get => _state.ApiTokenInfo; set { if (_state.ApiTokenInfo == value) return; _state.ApiTokenInfo = value; OnPropertyChanged(); OnPropertyChanged("Company"); OnPropertyChanged("CompanyVersion"); OnPropertyChanged("UserName"); } }
        public bool UnsavedChanges { get => _unsavedChanges; set { if (value == _unsavedChanges) return; _unsavedChanges = value; OnPropertyChanged(); OnPropertyChanged("CanSave"); } }
        /// <summary>
        /// Saving needs both a change and a selected entry; a refreshed token with no entry chosen
        /// leaves CanSave false.
        /// </summary>
        public bool CanSave => UnsavedChanges && _state.ConfigEntry is not null;
        public bool CanSelectConfig => _configEntryList is not null;
        public ServiceControllerStatus? ServiceStatus { get => _serviceStatus; set { if (value == _serviceStatus) return; _serviceStatus = value; OnPropertyChanged();  OnPropertyChanged("CanRestart"); } }
        public RetailApiClient ApiClient { get => _state.ApiClient; }
        public bool HasToken { get => ApiToken is not null; }
        public Visibility LoginNoticeVisible => HasToken == false ? Visibility.Visible : Visibility.Collapsed;
        public Visibility TokenInfoVisible => HasToken == false ? Visibility.Collapsed : Visibility.Visible;
        public Visibility ConfigurationNoticeVisible => HasToken && _state.ConfigEntry is null ? Visibility.Visible : Visibility.Collapsed;
        public ApplicationState(ConnectorState state, ILogger? logger = null)
        {
            _state = state;
            _configEntryList = null;
            _unsavedChanges = false;
            _serviceStatus = null;
            _logger = logger;
            // Attached whether or not a token exists yet, so a token signed in later is also saved
            // once it is refreshed.
            ApiClient.TokenRefreshed += (_, _) => { OnPropertyChanged("ApiToken");  UnsavedChanges = true; };
        }
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a bare OnPropertyChanged()
        /// inside a setter notifies that property.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Notifications are raised only after the state's fetch completes; if it throws, none are
        /// raised and the exception reaches the caller.
        /// </summary>
        public async Task FetchTokenInfo(CancellationToken cancellationToken)
        {
            await _state.FetchTokenInfo(cancellationToken);
            OnPropertyChanged("ApiTokenInfo");
            OnPropertyChanged("Company");
            OnPropertyChanged("CompanyVersion");
            OnPropertyChanged("UserName");
        }
        public async Task FetchAvailableConfigEntries()
        {
            _logger?.LogInformation("Fetching available config entries");
            try
            {
                _configEntryList = await ApiClient.GetConfigEntryList(CancellationToken.None);
                _logger?.LogDebug("Found {Count} entries", _configEntryList.Entries.Count);
                if (_configEntryList is not null && _state.ConfigEntry is not null)
                {
                    // Re-resolves the selection by Id so it refers to an object in the fresh list;
                    // if that Id is no longer listed, the selection becomes null.
                    _state.ConfigEntry = _configEntryList.Entries.FirstOrDefault(
                        entry => entry.Id == _state.ConfigEntry.Id);
                }
                OnPropertyChanged("AvailableConfigEntries");
                OnPropertyChanged("CanSelectConfig");
                OnPropertyChanged("ConfigEntry");
                OnPropertyChanged("ConfigName");
                OnPropertyChanged("ConfigurationNoticeVisible");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to fetch available config entries: {Message}", ex.Message);
                // Rethrows after logging so awaiting callers still see the failure.
                throw;
            }
        }
        public async Task AddConfigurationEntry(string name)
        {
            _logger?.LogInformation("Adding new config entry {Name}", name);
            ConfigEntry newEntry;
            try
            {
                newEntry = await ApiClient.AddConfiguration(name, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to add config entry: {Message}", ex.Message);
                throw;
            }
            // With a list already loaded, the new entry is appended locally; otherwise the whole
            // list is fetched from the API.
            if (_configEntryList is not null)
                _configEntryList.Entries.Add(newEntry);
            else
                await FetchAvailableConfigEntries();
            // Assigned after any fetch, so it overrides the Id re-resolution
            // FetchAvailableConfigEntries did; the notifications below stand in for the setter's.
            _state.ConfigEntry = newEntry;
            OnPropertyChanged("AvailableConfigEntries");
            OnPropertyChanged("CanSelectConfig");
            OnPropertyChanged("ConfigEntry");
            OnPropertyChanged("ConfigName");
            OnPropertyChanged("ConfigurationNoticeVisible");
        }
        public void SaveConfiguration()
        {
            // UnsavedChanges is cleared only after SaveStoredConfiguration returns; if that
            // throws, the flag stays set.
            _state.SaveStoredConfiguration();
            UnsavedChanges = false;
        }
    }
}
